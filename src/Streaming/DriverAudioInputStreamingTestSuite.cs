/*
 * Runs RTSP streaming tests against a unit driver's audio inputs, one test per transport: RTSP
 * over TCP, RTSP over HTTP, unicast UDP and multicast UDP. Each test method builds a StreamSetup
 * and hands the state machine's audio input capabilities to ForAllFormats. ForAllFormats walks
 * every input and every data format the input lists. For each format it pushes the format,
 * multicast address and port to the driver, then asks for a stream URI and passes it to
 * DoRtspTest. DoRtspTest drives an RTSP client session, waits for the SDP, the PLAY response and
 * RTP data, and returns one intermediate result. The m_currentDataFormat field carries the active
 * format from ForAllFormats into the CreateGetStreamUriCommand override.
 */
namespace DriversTests.Streaming
{
    using ExtensionInterop;
    using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
    using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
    using Genetec.UnitCertificationTool.CertificationTestEngine;
    using OnvifServicesLatest;
    using RTSPClientWrapper;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Utils = Genetec.UnitCertificationTool.Utils;

    [TestSuiteDescription(Name = "Driver Audio Input Streaming Suite", Path = "Driver.Streaming.Audio.Input", Order = 4)]
    [TestSuiteConfiguration(SupportedTests = new[] { (int)TestOrder.RtspMulticastUdp, (int)TestOrder.RtspOverHttp, (int)TestOrder.RtspOverTcp, (int)TestOrder.RtspUnicastUdp }, UnsupportedTests = new int[] { })]
    public abstract class DriverAudioInputStreamingTestSuite : DriverTestSuite
    {
        // Test ordering keys used both in the suite's SupportedTests list and in each test's Order
        // attribute. Undefined takes the value 0, so the four real tests are numbered 1 to 4.
        protected enum TestOrder
        {
            Undefined,
            RtspOverTcp,
            RtspOverHttp,
            RtspUnicastUdp,
            RtspMulticastUdp
        }

        public const string UnicastUdp = "Unicast UDP";
        public const string RtspOverTcp = "RTSP over TCP";
        public const string RtspOverHttp = "RTSP over HTTP";
        public const string MulticastUdp = "Multicast UDP";
        // Together with the End constant, this brackets a transport name. For example, Begin +
        // "RTSP over TCP" + End gives the same text as TestDescription_DriverAudioInRtspOverTcp.
        public const string TestDescription_DriverAudioInRtspStreaming_Begin = "For all audio input supporting ";
        public const string TestDescription_DriverAudioInRtspStreaming_End = " and for all supported data formats, get stream URI, then start a " +
                                                                      "RTSP session. \r\n\r\n" +
                                                                      "The test expects to receive an SDP and data in response to PLAY.";

        public const string TestDescription_DriverAudioInRtspUnicastUdp = "For all audio input supporting Unicast UDP and for all supported data formats, get stream URI, then start a " +
                                                                      "RTSP session. \r\n\r\n" +
                                                                      "The test expects to receive an SDP and data in response to PLAY.";

        public const string TestDescription_DriverAudioInRtspOverTcp = "For all audio input supporting RTSP over TCP and for all supported data formats, get stream URI, then start a " +
                                                                      "RTSP session. \r\n\r\n" +
                                                                      "The test expects to receive an SDP and data in response to PLAY.";

        public const string TestDescription_DriverAudioInRtspOverHttp = "For all audio input supporting RTSP over HTTP and for all supported data formats, get stream URI, then start a " +
                                                                      "RTSP session. \r\n\r\n" +
                                                                      "The test expects to receive an SDP and data in response to PLAY.";

        public const string TestDescription_DriverAudioInRtspMulticastUdp = "For all audio input supporting Multicast UDP and for all supported data formats, get stream URI, then start a " +
                                                                      "RTSP session. \r\n\r\n" +
                                                                      "The test expects to receive an SDP and data in response to PLAY. Multicast address range can be configured in Configurable Parameters.";

        // Format being tested at the moment. ForAllFormats sets it before each stream URI request,
        // and CreateGetStreamUriCommand copies it into the outgoing command.
        private string m_currentDataFormat;

        // Minimum multicast time-to-live read from configuration. A value of zero or below turns
        // off the TTL adjustment in RtspMulticastUdpTest.
        private readonly int m_multicast_ttl;
        protected DriverAudioInputStreamingTestSuite(InitializationParameters initializationParameters, TestEngine engine)
            : base(initializationParameters, engine)
        {
            // Read once when the suite is built, so configuration changes made later do not reach
            // this instance.
            m_multicast_ttl = m_engine.Config.GetInt("Onvif.Streaming.Audio.MulticastTimeToLive");
        }

        [TestDescription(Name = "RtspOverTcp",
            Description = TestDescription_DriverAudioInRtspOverTcp,
            RequirementLevel = TestRequirementLevel.Stateless,
            RequiredUnitState = UnitStates.IsRecognized,
            Order = (int)TestOrder.RtspOverTcp,
            Filter = "host <ip> and tcp",
            RequiredCaps = "AudioIn/ConnectionTypes/RtspOverTcp",
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> RtspOverTcpTest(CancellationToken cancellationToken)
        {
            // A unicast RTP setup over the RTSP protocol. Because
            // ConnectionType.RTPOverRTSPOverTCP is neither UDP case in DoRtspTest, no UDP listener
            // is started, and data arrival is detected through the RTP callback.
            var streamSetup = new StreamSetup { Stream = StreamType.RTPUnicast, Transport = new Transport { Protocol = TransportProtocol.RTSP } };
            var result = await ForAllFormats(DriverTestSuite.m_stateMachine.AudioInputCapsList, ConnectionType.RTPOverRTSPOverTCP, streamSetup, GetTestDescription(), cancellationToken);
            // Driver traces are printed after every format of every input has run, including when
            // ForAllFormats ended through its exception handler.
            PrintDriverTraces(cancellationToken);
            return result;
        }

        [TestDescription(Name = "RtspOverHttp",
            Description = TestDescription_DriverAudioInRtspOverHttp,
            RequirementLevel = TestRequirementLevel.Stateless,
            RequiredUnitState = UnitStates.IsRecognized,
            Order = (int)TestOrder.RtspOverHttp,
            Filter = "host <ip> and tcp",
            RequiredCaps = "AudioIn/ConnectionTypes/RtspOverHttp",
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> RtspOverHttpTest(CancellationToken cancellationToken)
        {
            // The HTTP protocol value, together with RTPOverRTSPOverHTTP, later tells
            // GetRtspPortAndContentBaseFromUri to parse the URI for HTTP tunnelling.
            var streamSetup = new StreamSetup { Stream = StreamType.RTPUnicast, Transport = new Transport { Protocol = TransportProtocol.HTTP } };
            var result = await ForAllFormats(DriverTestSuite.m_stateMachine.AudioInputCapsList, ConnectionType.RTPOverRTSPOverHTTP, streamSetup, GetTestDescription(), cancellationToken);
            PrintDriverTraces(cancellationToken);
            return result;
        }

        [TestDescription(Name = "RtspUnicastUdp",
            Description = TestDescription_DriverAudioInRtspUnicastUdp,
            RequirementLevel = TestRequirementLevel.Optional,
            RequiredUnitState = UnitStates.IsRecognized,
            Filter = "host <ip>",
            Order = (int)TestOrder.RtspUnicastUdp,
            RequiredCaps = "AudioIn/ConnectionTypes/UnicastUdp",
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> RtspUnicastUdpTest(CancellationToken cancellationToken)
        {
            // Unicast UDP is the only test in this suite marked Optional. The others are
            // Stateless.
            var streamSetup = new StreamSetup { Stream = StreamType.RTPUnicast, Transport = new Transport { Protocol = TransportProtocol.UDP } };
            var result = await ForAllFormats(DriverTestSuite.m_stateMachine.AudioInputCapsList, ConnectionType.RTPOverUDP, streamSetup, GetTestDescription(), cancellationToken);
            PrintDriverTraces(cancellationToken);
            return result;
        }

        [TestDescription(Name = "RtspMulticastUdp",
            Description = TestDescription_DriverAudioInRtspMulticastUdp,
            RequirementLevel = TestRequirementLevel.Stateless,
            RequiredUnitState = UnitStates.IsRecognized,
            Filter = "host <ip>",
            Order = (int)TestOrder.RtspMulticastUdp,
            RequiredCaps = "AudioIn/ConnectionTypes/MulticastUdp",
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> RtspMulticastUdpTest(CancellationToken cancellationToken)
        {
            // Multicast uses the RTPMulticast stream type. It is the only case in which DoRtspTest
            // passes the multicast address to the UDP listener.
            var streamSetup = new StreamSetup { Stream = StreamType.RTPMulticast, Transport = new Transport { Protocol = TransportProtocol.UDP } };

            // Raises each input's TTL to at least the configured value. With a configured 5, an
            // input holding 2 is updated to 5, an input holding 8 is left alone, and an input
            // without the parameter gets 5 added. The changes are made on the shared state machine
            // list, so they remain after this test.
            if (m_multicast_ttl > 0)
            {
                foreach (var audioInputCaps in DriverTestSuite.m_stateMachine.AudioInputCapsList)
                {
                    var ttl = 0;
                    if (audioInputCaps.InternalParams.TryGetValue(ParameterType.Driver_MulticastTimeToLive, out ttl))
                    {
                        if (ttl < m_multicast_ttl)
                        {
                            audioInputCaps.InternalParams.UpdateOrAdd(ParameterType.Driver_MulticastTimeToLive, m_multicast_ttl);
                        }
                    }
                    else
                    {
                        audioInputCaps.InternalParams.Add(new ParamValuePair(ParameterType.Driver_MulticastTimeToLive, m_multicast_ttl));
                    }
                }
            }

            var result=await ForAllFormats(DriverTestSuite.m_stateMachine.AudioInputCapsList, ConnectionType.RTPOverUDP_Multicast, streamSetup, GetTestDescription(), cancellationToken);
            PrintDriverTraces(cancellationToken);
            return result;
        }

        // Produces one composite result from per-format intermediate results. The result starts as
        // Pass. A null list returns Fail at once. An empty list, or a list where no input supports
        // the connection type, ends with a NotSupported exception. GenericHandler then applies
        // that exception to the composite result.
        private async Task<AbsTestResult> ForAllFormats(List<Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.EntityCaps> audioInputs, ConnectionType connectionType,
           StreamSetup streamSetup, TestDescription testDescription, CancellationToken cancellationToken)
        {
            var result = new CompositeTestResult(GetTestSuiteNameAttribute(), GetTestDescription())
            {
                Status = Utils.ResultStatus.Pass
            };
            var allStreamsNotSupported = true;
            // This check sits outside the try, so a null list returns directly and never reaches
            // GenericHandler.
            if (audioInputs == null)
            {
                this.LogFailure("Audio input list is null.", 0);
                result.Status = Utils.ResultStatus.Fail;
                return result;
            }

            try
            {
                // An intermediate NotSupported result is recorded first, and the exception then
                // ends the run through the catch below.
                if (audioInputs.Count == 0)
                {
                    result.AddIntermediateResult(new TestResult() { Status = Utils.ResultStatus.NotSupported });
                    throw new TestCaseException(Utils.ResultStatus.NotSupported, "Audio inputs are not supported", 0);
                }
                int indexAudioInput = 0;
                foreach (var audioInput in audioInputs)
                {
                    ++indexAudioInput;
                    this.LogAppend("Testing audio input: " + audioInput.Name, 0);
                    // The input's supported connection types come from its
                    // Driver_RTSP_ConnectionTypes parameter. An input that lacks the requested
                    // type adds a NotSupported entry and is skipped, but it does not end the loop.
                    if (!StreamingHelpers.IsConnectionTypeSupported(audioInput.Params[ParameterType.Driver_RTSP_ConnectionTypes].Value, connectionType))
                    {
                        result.AddIntermediateResult(new TestResult() { Status = Utils.ResultStatus.NotSupported });
                        LogNotSupported(string.Format("{0} is not supported for input '{1}'.", connectionType, audioInput.Name), 0);
                        continue;
                    }
                    else
                    {
                        // Set as soon as one input supports the connection type. The NotSupported
                        // exception after the loop is thrown only when no input cleared this
                        // check.
                        allStreamsNotSupported = false;
                    }


                    // One ResponseMsg per input is shared by every GetStreamUri call for that
                    // input's formats, and is checked with IsOk after each call.
                    var responseMsg = new UnitDriverBase.ResponseMsg();
                    var dataFormatsLine = audioInput.Params[ParameterType.Driver_RTSP_AudioDataFormats].Value;
                    // The format list is split only on commas, with no trimming. A value such as
                    // "G711, AAC" would yield " AAC" with a leading space.
                    var dataFormatArray = dataFormatsLine.Split(',');

                    var inputString = string.Format("Encoder {0} ({1} of {2})",
                        audioInput.Name, indexAudioInput, audioInputs.Count);

                    int indexAudioFormat = 0;
                    foreach (var dataFormat in dataFormatArray)
                    {
                        this.LogAppend("Testing format: " + dataFormat, TRACE_INDENT_LEVEL1);
                        // Cancellation is checked once per format. A cancelled token throws here,
                        // and the outer catch handles the exception.
                        cancellationToken.ThrowIfCancellationRequested();
                        // A multicast address and port are taken for every format, even for
                        // unicast transports. Both are sent to the driver and passed along to
                        // DoRtspTest.
                        var multicastAddress = m_multicastAddressProvider.GetNext(false);
                        var port = m_portProvider.GetPort();

                        // Set current data format and multicast address and port

                        var setConfigCommand = new SetConfigParams
                        {
                            EntityGuid = audioInput.Guid,
                        };
                        setConfigCommand.Params.Add(new ParamValuePairResponse(ParameterType.Driver_CurrentDataFormat, dataFormat));
                        setConfigCommand.Params.Add(new ParamValuePairResponse(ParameterType.Driver_RTSP_MulticastAddress, multicastAddress));
                        setConfigCommand.Params.Add(new ParamValuePairResponse(ParameterType.Driver_RTSP_MulticastPort, port.ToString()));
                        // Format, multicast address and port are applied in one SetConfig call. If
                        // it does not return Pass, this format records Fail and no stream is
                        // attempted.
                        var status = await this.DoSetConfig(setConfigCommand, cancellationToken);
                        if (status != Utils.ResultStatus.Pass)
                        {
                            result.AddIntermediateResult(new TestResult() { Status = Utils.ResultStatus.Fail });
                            this.LogFailure(string.Format("Failed to set audio settings for audio input {0}", indexAudioInput), TRACE_INDENT_LEVEL1);
                            this.LogFailure(string.Format("Data format: {0} IP: {1} Port: {2})", dataFormat, multicastAddress, port), 2);
                        }
                        else
                        {
                            // Overall progress mixes the input index with the fraction of formats
                            // done. For 2 inputs with 4 formats each, the second input's second
                            // format gives (1*100/4 + 1*100)/2 = (25+100)/2 = 62 with integer
                            // division. indexAudioFormat advances only on this branch, so a failed
                            // SetConfig does not move it.
                            m_engine.ProgressPercentage = ((indexAudioFormat) * 100 / dataFormatArray.Length + (indexAudioInput - 1) * 100) / audioInputs.Count;
                            m_engine.ProgressStepName = String.Format("{0} > Streaming test data format {1} ({2} of {3})", inputString, dataFormat, indexAudioFormat + 1, dataFormatArray.Length);
                            ++indexAudioFormat;
                            var mediaFormat = StreamingHelpers.CodecToMediaFormat(dataFormat);
                            var connectionTypeString = StreamingHelpers.ConnectionTypeToString(connectionType);
                            // Must be assigned before GetStreamUri, since the
                            // CreateGetStreamUriCommand override reads this field to add the
                            // format to the request.
                            this.m_currentDataFormat = dataFormat;
                            var uri = await this.GetStreamUri(audioInput, connectionTypeString, port, multicastAddress, responseMsg, cancellationToken);
                            // A reply that is not OK, or a trace check that fails, marks this
                            // format as Fail even when a URI came back.
                            if (!(responseMsg.IsOk() && IsTraceOk()))
                            {
                                result.AddIntermediateResult(new TestResult() { Status = Utils.ResultStatus.Fail });
                                this.LogFailure("Could not successfully retrieve stream uri.", TRACE_INDENT_LEVEL1);
                            }
                            else if (!string.IsNullOrEmpty(uri))
                            {
                                var streamingDetails = new StringBuilder();
                                streamingDetails.AppendLine("Uri: " + uri);
                                streamingDetails.AppendLine("Data Format: " + dataFormat);
                                streamingDetails.AppendLine(string.Format("Guid: {0}", audioInput.Guid));
                                streamingDetails.AppendLine("Multicast Address: " + multicastAddress);
                                streamingDetails.AppendLine(string.Format("Port: {0}", port));
                                streamingDetails.AppendLine(string.Format("Stream Type: {0}", streamSetup.Stream));
                                streamingDetails.AppendLine(string.Format("Protocol: {0}", streamSetup.Transport.Protocol));
                                streamingDetails.AppendLine("Multicast address: " + multicastAddress);

                                this.Log(streamingDetails.ToString(), 2);

                                // The RTSP session result is added as this format's intermediate
                                // result. DoRtspTest catches its own exceptions, so a session
                                // failure does not stop the remaining formats.
                                result.AddIntermediateResult(await DoRtspTest(connectionType, mediaFormat, uri, audioInput.Guid, streamSetup, port, multicastAddress, cancellationToken));
                            }
                            else
                            {
                                result.AddIntermediateResult(new TestResult() { Status = Utils.ResultStatus.Fail });
                                this.LogFailure("The received stream uri is null.", 2);
                            }
                        }
                    };
                }

                if (allStreamsNotSupported)
                {
                    throw new TestCaseException(Utils.ResultStatus.NotSupported, "None of the streams are supported", 0);
                }
            }
            catch (Exception exception)
            {
                // Covers both the NotSupported exceptions thrown above and any other failure, such
                // as cancellation or a missing parameter key. It folds them into the composite
                // result, which is still returned.
                TestCaseException.GenericHandler(this, exception, result);
            }

            return result;
        }

        // Plays one RTSP stream and judges it by whether an SDP, a PLAY response and RTP data
        // arrive. For unicast and multicast UDP, a socket listener decides the status. For the
        // other transports, the RTP callback and error callbacks decide it. Any exception,
        // including a timeout raised as TestCaseException, is turned into the returned result by
        // GenericHandler.
        private async Task<AbsTestResult> DoRtspTest(ConnectionType transportType, SdpMediaFormat sdpCompressionType, string streamUri, Guid streamGuid, StreamSetup onvifStreamSetup, ushort multicastPort, string multicastAddress, CancellationToken cancellationToken)
        {
            // Yields first, so the blocking waits further down run after the caller has already
            // received a pending task.
            await Task.Yield();
            var rtspTestResults = new TestResult
            {
                Description = String.Format("Testing Rtsp Stream for for compression {0} and transport {1}", sdpCompressionType, transportType)
            };

            try
            {
                var rtspCompressionType = RtspClientHelpers.GetCompressionTypeForMediaFormat(sdpCompressionType);

                RtspClientInterop.FromRtspClientCallbacks callbacks = null;
                RtspClientInterop.GenericPlusRtspClientMgr rtspClientMgr = null;
                // These flags are captured by the callbacks below and set from them. They feed
                // only the status of the branch that has no UDP listener.
                bool receivedError = false;
                bool receivedRtpPacket = false;
                Task<SocketListenerResult> listenForUdpPacketsTask = null;
                try
                {
                    rtspClientMgr = new RtspClientInterop.GenericPlusRtspClientMgr();
                    ushort rtspPort;
                    string contentBase;
                    RtspClientHelpers.GetRtspPortAndContentBaseFromUri(new MediaUri { Uri = streamUri }, out rtspPort, out contentBase, transportType == ConnectionType.RTPOverRTSPOverHTTP);
                    var networkConnection = RtspClientHelpers.StartRtspManager(rtspClientMgr, this.m_engine, rtspPort, rtspCompressionType);
                    callbacks = new RtspClientInterop.FromRtspClientCallbacks();

                    // One event per milestone: the SDP, the PLAY response and the first RTP
                    // packet. The waits below block on these events in that order.
                    var sdpReceived = new ManualResetEventSlim(false);
                    var playResponseReceived = new ManualResetEventSlim(false);
                    var rtpDataReceived = new ManualResetEventSlim(false);

                    callbacks.ReceiveSdpData = (string sdp) =>
                    {
                        this.LogAppend("ReceivedSdpData", TRACE_INDENT_LEVEL1);
                        this.Log(sdp, 2);
                        sdpReceived.Set();
                        return true;
                    };

                    callbacks.ReceiveRtcpByeMsg = delegate
                    {
                        this.Log("Received Rtcp Bye", TRACE_INDENT_LEVEL1);
                    };

                    callbacks.ReceiveRtcpSenderReportMsg = (uint ssrc, DateTime time, uint timeStamp) =>
                    {
                        this.LogAppend("Received RtcpSender Report", TRACE_INDENT_LEVEL1);
                        this.Log(string.Format(
                                     "ssrc: {0} Time: {1} Timestamp: {2}",
                                     ssrc,
                                     time,
                                     timeStamp),
                                 2);
                    };

                    callbacks.ReceiveRTPData = (RTSPClientWrapper.RtspClientInterop.RtpPacket packet) =>
                    {
                        // Only the first packet matters. Setting the event is enough to count data
                        // as received, and the packet content is not inspected.
                        rtpDataReceived.Set();
                        return true;
                    };

                    callbacks.ReceiveRtspPlayResponseMsg = (RTSPClientWrapper.RtspClientInterop.RtspTimeRange timeRange,
                        RTSPClientWrapper.RtspClientInterop.RtspRtpInfo rtpInfo) =>
                    {
                        this.LogAppend("Received Rtsp Play Response", TRACE_INDENT_LEVEL1);
                        this.LogAppend(string.Format(
                                     "Timestamp: {0}",
                                     rtpInfo.Timestamp),
                                     2);
                        this.Log(string.Format("Sequence: {0}",
                                     rtpInfo.SequenceNumber),
                                 2);
                        playResponseReceived.Set();
                    };

                    callbacks.RtspErrorChannel = (int errorCode) =>
                    {
                        // An error code of 0 is not treated as an error. Any non-zero code marks
                        // the session as errored.
                        if (errorCode != 0)
                        {
                            receivedError = true;
                            this.Log(string.Format("Received error code: {0}", errorCode), TRACE_INDENT_LEVEL1);
                        }
                        return true;
                    };

                    callbacks.RtspErrorChannelStr = (string errorMessage) =>
                    {
                        receivedError = true;
                        this.Log("Received error message: " + errorMessage, TRACE_INDENT_LEVEL1);
                        return true;
                    };

                    callbacks.RtspPlaybackStreamStarted = () =>
                    {
                        this.Log("Received playback stream started", TRACE_INDENT_LEVEL1);
                    };

                    // Registered in PlayOnly mode, with the callback set above. The stream is
                    // keyed by the input's GUID, which StartStream and StopStream reuse later.
                    rtspClientMgr.RegisterStream(streamGuid, networkConnection.TxAddr.ToString(), networkConnection.TxPort, sdpCompressionType,
                                                 contentBase, callbacks, RtspStreamMode.PlayOnly);

                    var receivingConnection = RtspClientHelpers.MakeReceivingConnection(multicastPort, multicastAddress,
                        transportType, rtspCompressionType);
                    var streamingDetails = new StringBuilder();

                    // Only the two UDP connection types get a socket listener. For TCP and HTTP
                    // the task stays null, and data is detected through the RTP callback.
                    switch (transportType)
                    {
                        case ConnectionType.RTPOverUDP:
                            // The listener starts before StartStream, so the port is already open
                            // when packets begin to arrive. Unicast passes an empty group address
                            // and false for the multicast flag.
                            listenForUdpPacketsTask = Task<SocketListenerResult>.Factory.StartNew(() => SocketListener.StartUDPListener(receivingConnection.RxPort, streamingDetails, string.Empty, false, RtspClientHelpers.RtpReceptionTime), cancellationToken);
                            break;
                        case ConnectionType.RTPOverUDP_Multicast:
                            listenForUdpPacketsTask = Task<SocketListenerResult>.Factory.StartNew(() => SocketListener.StartUDPListener(receivingConnection.RxPort, streamingDetails, multicastAddress, true, RtspClientHelpers.RtpReceptionTime), cancellationToken);
                            break;
                    }

                    // Anything the listener wrote into the details before the stream starts is
                    // logged as a failure, then cleared so that later output starts fresh.
                    if (streamingDetails.Length > 0)
                    {
                        this.LogFailure(streamingDetails.ToString(), 2);
                        streamingDetails.Clear();
                    }

                    rtspClientMgr.StartStream(streamGuid, receivingConnection, string.Empty,string.Empty);

                    // Each wait is bounded by the SDP timeout. A cancelled token makes Wait throw,
                    // and the outer catch records the result.
                    if (!sdpReceived.Wait(RtspClientHelpers.SdpReceptionTimeout, cancellationToken))
                    {
                        throw new TestCaseException(Utils.ResultStatus.Fail, "No SDP received", 0);
                    }

                    if (!playResponseReceived.Wait(RtspClientHelpers.SdpReceptionTimeout, cancellationToken))
                    {
                        throw new TestCaseException(Utils.ResultStatus.Fail, "Did not receive a response to play command", 0);
                    }

                    if (listenForUdpPacketsTask != null)
                    {
                        // The task's own completion is checked next, not this Wait's return value.
                        // A task still running after RtpReceptionTime goes to the else branch and
                        // fails the test.
                        listenForUdpPacketsTask.Wait(RtspClientHelpers.RtpReceptionTime, cancellationToken);
                        if (listenForUdpPacketsTask.IsCompleted)
                        {
                            // If the listener task faulted, IsCompleted is still true and reading
                            // Result throws an AggregateException, which GenericHandler then
                            // handles.
                            rtspTestResults.Status = SocketListener.GetResultStatusFromSocketListenerResult(listenForUdpPacketsTask.Result, streamingDetails);
                            if (streamingDetails.Length > 0)
                            {
                                Log(streamingDetails.ToString(), 2);
                                streamingDetails.Clear();
                            }

                            // An early return still runs the finally block, so the RTSP manager is
                            // always stopped and disposed.
                            if (MustBeInterrupted(rtspTestResults))
                            {
                                return rtspTestResults;
                            }
                        }
                        else
                        {
                            // This branch is reached when the listener has not finished in time.
                            // The exception message is appended only if the task has faulted, and
                            // is otherwise empty.
                            throw new TestCaseException(Utils.ResultStatus.Fail, "The RTP Packet Listener encountered an exception. " + (listenForUdpPacketsTask.Exception?.Message ?? string.Empty), 0);
                        }
                    }
                    else
                    {

                        // Without a listener, a UDP protocol setup waits out the reception time
                        // and counts data as received. TCP and HTTP wait for the RTP callback
                        // event instead.
                        if(onvifStreamSetup.Transport.Protocol != TransportProtocol.UDP)
                        {
                            rtpDataReceived.Wait(RtspClientHelpers.RtpReceptionTime, cancellationToken);
                            if (rtpDataReceived.IsSet)
                            {
                                receivedRtpPacket = true;
                            }
                        }
                        else
                        {
                            cancellationToken.WaitHandle.WaitOne(RtspClientHelpers.RtpReceptionTime);
                            receivedRtpPacket = true;
                        }
                        this.Log(receivedRtpPacket ? "SUCCESS: Data received" : "FAILURE: No data received", 2);
                        // Pass needs both at least one RTP packet and no error reported on either
                        // error channel during the session.
                        rtspTestResults.Status = (!receivedError && receivedRtpPacket) ? Utils.ResultStatus.Pass : Utils.ResultStatus.Fail;
                    }
                }
                finally
                {
                    // Teardown runs in this order: stop the stream, stop the manager, dispose it.
                    // The callbacks are disposed last, after the manager can no longer call them.
                    if (rtspClientMgr != null)
                    {
                        rtspClientMgr.StopStream(streamGuid);
                        rtspClientMgr.Stop();
                        rtspClientMgr.Dispose();
                    }
                    callbacks?.Dispose();
                }
            }
            catch (Exception exception)
            {
                TestCaseException.GenericHandler(this, exception, rtspTestResults);
            }

            return rtspTestResults;
        }

        // Extends the base stream URI command with the format stored in m_currentDataFormat and a
        // request type of "get". It relies on ForAllFormats having set that field just before the
        // URI request.
        protected override Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.Command CreateGetStreamUriCommand(EntityCaps audioEncoder)
        {
            var cmd = base.CreateGetStreamUriCommand(audioEncoder);
            cmd.Params.Add(new ParamValuePair(ParameterType.Driver_CurrentDataFormat, m_currentDataFormat));
            cmd.Params.Add(new ParamValuePair(ParameterType.Driver_RTSP_RequestType, "get"));
            return cmd;
        }
    }
}
