/*
 * Runs the video RTSP streaming tests, one per connection type, each against every video encoder
 * stream that lists that type. Each of the four test methods builds an ONVIF StreamSetup and a
 * ConnectionType, then hands both to ForAllStreams. For each supported stream, ForAllStreams sets
 * the multicast address and port through SetConfig, asks the driver for the stream URI, and calls
 * the subclass's DoRtspTest. The per-stream results are gathered into one composite result.
 * Subclasses may reject a stream in PreRtspTestChecks and may add lines to the shared description
 * StringBuilder, which is logged after each stream is streamed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using ExtensionInterop;
using RTSPClientWrapper.RtspClientInterop;

using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;

using OnvifServicesLatest;

namespace DriversTests.Streaming
{
    /// <summary>
    /// Base of the video streaming suites: for each connection type, streams every video encoder stream that lists it
    /// over RTSP and lets the subclass check the stream (<see cref="DoRtspTest"/>).
    /// </summary>
    public abstract class DriverStreamingTestSuite : DriverTestSuite
    {
        /// <summary>
        /// The enum starts at zero, so Undefined is 0 and the four tests get Order 1 to 4 in the
        /// order they are declared here.
        /// </summary>
        protected enum TestOrder
        {
            Undefined,
            RtspUnicastUdp,
            RtspMulticastUdp,
            RtspOverTcp,
            RtspOverHttp
        }

        /// <summary>
        /// All four test attributes share this description, so changing it changes every streaming
        /// test's text.
        /// </summary>
        public const string TestDescription_DriverVideoRtspStreaming = "For all video encoder streams supporting the connection type, get stream URI, then start a " +
                                                                      "RTSP session. \r\n\r\n" +
                                                                      "The test expects to receive an SDP and data in response to PLAY.";

        /// <summary>
        /// Only passes the engine and parameters to DriverTestSuite; all state used here comes from
        /// the base class.
        /// </summary>
        protected DriverStreamingTestSuite(InitializationParameters initializationParameters, TestEngine engine)
            : base(initializationParameters, engine)
        {
        }

        /// <summary>
        /// Streaming duration in milliseconds (configurable parameter Streaming.Duration)
        /// </summary>
        protected int StreamingDuration => m_engine.Config.GetInt("Streaming.Duration");

        /// <summary>
        /// The test is offered only when the unit has the RequiredCaps path, and it is mandatory,
        /// unlike the multicast and HTTP variants.
        /// </summary>
        [TestDescription(Name = "RtspUnicastUDP",
            Description = TestDescription_DriverVideoRtspStreaming,
            RequirementLevel = TestRequirementLevel.Mandatory,
            RequiredUnitState = UnitStates.IsRecognized,
            Order = (int)TestOrder.RtspUnicastUdp,
            Filter = "host <ip>",
            RequiredCaps = "Video/ConnectionTypes/UnicastUdp",
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> RtspUnicastUdpTest(CancellationToken cancellationToken)
        {
            // Unicast UDP is requested as an RTPUnicast stream with UDP transport.
            var streamSetup = new StreamSetup { Stream = StreamType.RTPUnicast, Transport = new Transport { Protocol = TransportProtocol.UDP } };
            return await ForAllStreams(ConnectionType.UNICAST_UDP, streamSetup, cancellationToken);
        }

        [TestDescription(Name = "RtspMulticastUDP",
            Description = TestDescription_DriverVideoRtspStreaming,
            RequirementLevel = TestRequirementLevel.Optional,
            RequiredUnitState = UnitStates.IsRecognized,
            Order = (int)TestOrder.RtspMulticastUdp,
            Filter = "host <ip>",
            RequiredCaps = "Video/ConnectionTypes/MulticastUdp",
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> RtspMulticastUdpTest(CancellationToken cancellationToken)
        {
            // Multicast uses RTPMulticast with UDP, and it depends on the multicast address set
            // for each stream in ForAllStreams.
            var streamSetup = new StreamSetup { Stream = StreamType.RTPMulticast, Transport = new Transport { Protocol = TransportProtocol.UDP } };
            return await ForAllStreams(ConnectionType.MULTICAST_UDP, streamSetup, cancellationToken);
        }

        [TestDescription(Name = "RtspOverTcp",
            Description = TestDescription_DriverVideoRtspStreaming,
            RequirementLevel = TestRequirementLevel.Mandatory,
            RequiredUnitState = UnitStates.IsRecognized,
            Order = (int)TestOrder.RtspOverTcp,
            Filter = "host <ip> and tcp",
            RequiredCaps = "Video/ConnectionTypes/RtspOverTcp",
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> RtspOverTcpTest(CancellationToken cancellationToken)
        {
            // TCP is requested as an RTPUnicast stream whose transport protocol is RTSP, so the
            // RTSP connection also carries the media.
            var streamSetup = new StreamSetup { Stream = StreamType.RTPUnicast, Transport = new Transport { Protocol = TransportProtocol.RTSP } };
            return await ForAllStreams(ConnectionType.RTSP_TCP, streamSetup, cancellationToken);
        }

        [TestDescription(Name = "RTSPStreamOverHTTP",
            Description = TestDescription_DriverVideoRtspStreaming,
            RequirementLevel = TestRequirementLevel.Optional,
            RequiredUnitState = UnitStates.IsRecognized,
            Order = (int)TestOrder.RtspOverHttp,
            Filter = "host <ip> and tcp",
            RequiredCaps = "Video/ConnectionTypes/RtspOverHttp",
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> RtspOverHttpTest(CancellationToken cancellationToken)
        {
            // Same unicast setup as the TCP test, with HTTP as the transport protocol.
            var streamSetup = new StreamSetup { Stream = StreamType.RTPUnicast, Transport = new Transport { Protocol = TransportProtocol.HTTP } };
            return await ForAllStreams(ConnectionType.RTSP_HTTP, streamSetup, cancellationToken);
        }

        private async Task<AbsTestResult> ForAllStreams(ConnectionType connectionType, StreamSetup streamSetup, CancellationToken cancellationToken)
        {
            // The result starts as Pass, and each stream then adds an intermediate result; early
            // failures set Fail on it directly.
            var result = new CompositeTestResult(GetTestSuiteNameAttribute(), GetTestDescription())
            {
                Status = ResultStatus.Pass
            };
            // This stays true until some stream lists the connection type, even if that stream
            // then fails its checks or setup.
            var allStreamsNotSupported = true;
            var videoEncoders = m_stateMachine.VideoEncoderCapsList;
            // A null list fails at once, and this return skips PrintDriverTraces.
            if (videoEncoders == null)
            {
                LogFailure("Video encoder list is null.", 0);
                result.Status = ResultStatus.Fail;
                return result;
            }

            // Cancellation and TestCaseException both land in the catch, so the partial result is
            // still returned with the traces.
            try
            {
                foreach (var videoEncoder in videoEncoders)
                {
                    LogAppend("Testing video encoder: " + videoEncoder.Name, 0);
                    foreach (var stream in videoEncoder.GetSubEntityCapsList(EntityType.VideoInput_Stream))
                    {
                        // Cancellation is checked before any work starts on each stream.
                        cancellationToken.ThrowIfCancellationRequested();
                        var connectionTypes = stream.Params[ParameterType.Driver_RTSP_ConnectionTypes];
                        // A stream with no connection-types parameter is treated the same as one
                        // that does not list the type.
                        if (connectionTypes == null || !StreamingHelpers.IsConnectionTypeSupported(connectionTypes.Value, connectionType))
                        {
                            // Each skipped stream still records a NotSupported result, so the
                            // composite counts every stream.
                            result.AddIntermediateResult(new TestResult() { Status = ResultStatus.NotSupported });
                            LogNotSupported(string.Format("{0} is not supported for stream '{1}'.", connectionType, stream.Name), TRACE_INDENT_LEVEL1);
                            continue;
                        }

                        allStreamsNotSupported = false;
                        // No intermediate result is added when the check fails; the subclass
                        // receives result and may add its own.
                        if (!PreRtspTestChecks(stream, result))
                        {
                            continue;
                        }

                        // A fresh address and port are taken for every stream, even in the unicast
                        // tests, and the same pair is passed later to GetStreamUri and DoRtspTest.
                        var multicastAddress = m_multicastAddressProvider.GetNext(false);
                        var port = m_portProvider.GetPort();
                        var setConfigCommand = new SetConfigParams { EntityGuid = stream.Guid };
                        // Driver_RTSP_MulticastAddress and Driver_RTSP_MulticastPort share their
                        // values with VideoInput_Stream_MulticastIP and
                        // VideoInput_Stream_MulicastPort.
                        setConfigCommand.Params.Add(new ParamValuePairResponse(ParameterType.Driver_RTSP_MulticastAddress, multicastAddress));
                        setConfigCommand.Params.Add(new ParamValuePairResponse(ParameterType.Driver_RTSP_MulticastPort, port.ToString()));
                        // The stream is not streamed if SetConfig did not pass, because the URI
                        // would not match the configured address and port.
                        if (await DoSetConfig(setConfigCommand, cancellationToken) != ResultStatus.Pass)
                        {
                            result.AddIntermediateResult(new TestResult() { Status = ResultStatus.Fail });
                            LogFailure(string.Format("Failed to set multicast address {0} and port {1} of stream {2}", multicastAddress, port, stream.Name), TRACE_INDENT_LEVEL1);
                            continue;
                        }

                        m_engine.ProgressStepName = string.Format("Encoder {0} > Stream {1}", videoEncoder.Name, stream.Name);
                        var responseMsg = new UnitDriverBase.ResponseMsg();
                        var uri = await GetStreamUri(stream, StreamingHelpers.ConnectionTypeToString(connectionType), port, multicastAddress, responseMsg, cancellationToken);
                        // The step fails on a non-OK driver answer, on a false IsTraceOk, or on a
                        // null or empty URI.
                        if (!(responseMsg.IsOk() && IsTraceOk()) || string.IsNullOrEmpty(uri))
                        {
                            result.AddIntermediateResult(new TestResult() { Status = ResultStatus.Fail });
                            LogFailure("Could not successfully retrieve stream uri.", TRACE_INDENT_LEVEL1);
                            continue;
                        }

                        // This builder is written here, by LogAdditionalParameters, and by the SDP
                        // and PLAY callbacks during DoRtspTest, and it is logged only after the
                        // stream ends.
                        var desc = new StringBuilder();
                        desc.AppendLine("Uri: " + uri);
                        desc.AppendLine("Codec: " + stream.Params[ParameterType.CODEC]?.Value);
                        desc.AppendLine(string.Format("Guid: {0}", stream.Guid));
                        desc.AppendLine("Multicast Address: " + multicastAddress);
                        desc.AppendLine(string.Format("Port: {0}", port));
                        desc.AppendLine(string.Format("Stream Type: {0}", streamSetup.Stream));
                        desc.AppendLine(string.Format("Protocol: {0}", streamSetup.Transport.Protocol));
                        LogAdditionalParameters(desc);

                        // A stream without a CODEC parameter passes an empty string to
                        // CodecToMediaFormat.
                        var mediaFormat = StreamingHelpers.CodecToMediaFormat(stream.Params[ParameterType.CODEC]?.Value ?? string.Empty);
                        var streamResult = await DoRtspTest(connectionType, mediaFormat, uri, stream.Guid, streamSetup, desc, port, multicastAddress, cancellationToken);
                        Log(desc.ToString(), TRACE_INDENT_LEVEL1);
                        result.AddIntermediateResult(streamResult);
                    }
                }

                // This is also true when there are no encoders or no streams at all, so an empty
                // list ends as NotSupported rather than Pass.
                if (allStreamsNotSupported)
                {
                    throw new TestCaseException(ResultStatus.NotSupported, "None of the streams are supported", 0);
                }
            }
            catch (Exception exception)
            {
                // The exception is recorded into result by the handler, so a NotSupported thrown
                // above sets that status on the composite.
                TestCaseException.GenericHandler(this, exception, result);
            }

            // Traces are printed after the loop both on normal completion and after a caught
            // exception.
            PrintDriverTraces(cancellationToken);
            return result;
        }

        /// <summary>
        /// Streams the uri with the given connection type and checks what is received.
        /// </summary>
        protected abstract Task<AbsTestResult> DoRtspTest(ConnectionType transportType, SdpMediaFormat sdpCompressionType, string streamUri, Guid streamGuid, StreamSetup onvifStreamSetup, StringBuilder desc, ushort port, string multicastAddress, CancellationToken cancellationToken);

        /// <summary>
        /// Checks run on a stream before it is streamed; the stream is skipped when false.
        /// </summary>
        protected virtual bool PreRtspTestChecks(EntityCaps videoStream, CompositeTestResult result)
        {
            // By default every supported stream is streamed.
            return true;
        }

        /// <summary>
        /// Adds the parameters a subclass checks to the description of the stream.
        /// </summary>
        protected virtual void LogAdditionalParameters(StringBuilder desc)
        {
        }

        /// <summary>
        /// The SDP is appended exactly as received, under a tab-indented header.
        /// </summary>
        protected void OnSdpDataReceived(StringBuilder desc, string sdp)
        {
            desc.AppendLine("\tReceived SDP:");
            desc.AppendLine(sdp);
        }

        protected void OnRtspPlayResponseReceived(StringBuilder desc, RtspRtpInfo rtpInfo)
        {
            // Uses \n inside the string instead of AppendLine, so these lines end differently from
            // the rest of the description.
            desc.AppendLine($"\tReceived Rtsp Play Response:\n\t\tTimestamp: {rtpInfo.Timestamp}\n\t\tSequence: {rtpInfo.SequenceNumber}");
        }
    }
}
