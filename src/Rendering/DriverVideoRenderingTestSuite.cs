/*
 * Runs an RTSP streaming test on one of a unit's video streams, decodes and renders the received
 * frames, and checks the decoded codec and resolution against what the unit advertised.
 * PreRtspTestChecks reads the expected codec, resolution, framerate and GOP into fields, so it
 * must run before LogAdditionalParameters and DoRtspTest, which read them. DoRtspTest builds a
 * decoding graph whose frame sink feeds a rendering engine, and wires RTSP client callbacks that
 * push SDP and RTP packets into that graph. It then streams for the configured duration and
 * validates the decoded stream information, turning success into a warning for bad packets or
 * renderer errors. The client, callbacks, graph manager and rendering engine are released in
 * nested finally blocks.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DriversTests.Streaming;
using ExtensionInterop;
using ExtensionTests.Rendering.Video.Dependencies;
using ExtensionTests.Decoding.Video;
using RtspClientInterop;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.Media.Graph;
using Genetec.Sentinel.Common.Config.Enumerations;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.CertificationTestEngine.Decoding;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Logging;
using Genetec.UnitCertificationTool.Utils.Networking;
using OnvifServicesLatest;
using XmlInterface = Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using CompositeTestResult = Genetec.UnitCertificationTool.CertificationTestEngine.CompositeTestResult;
using TestResult = Genetec.UnitCertificationTool.CertificationTestEngine.TestResult;

namespace  DriversTests.Rendering
{
    /// <summary>
    /// Test suite covering all the video rendering test cases
    /// </summary>
    [TestSuiteDescription(Name = "Driver Video Rendering Suite", Path = "Driver.Rendering", Order = 3)]
    [TestSuiteConfiguration(SupportedTests = new[] { 4, 8, 2, 6, 1, 5, 3, 7 }, UnsupportedTests = new int[] { })]
    public abstract class DriverVideoRenderingTestSuite : DriverStreamingTestSuite
    {
        // Marker stored in m_expectedFramerate when the unit gives no framerate;
        // LogAdditionalParameters prints "unknown" instead of the number.
        protected static int UNKNOWN_FRAMERATE = -1;

        // Set by PreRtspTestChecks from the stream's RESOLUTION parameter and compared with the
        // decoded resolution after streaming.
        protected string m_expectedResolution;

        protected string m_currentCodec;
        protected int m_expectedFramerate;
        // Zero means the unit gave no GOP, in which case LogAdditionalParameters leaves the GOP
        // line out.
        protected int m_expectedGop;

        // Last SDP text delivered by the ReceiveSdpData callback; DoRtspTest passes it to
        // StartGraph after the first short stream run.
        protected string m_sdp;

        public const string RtspUnicastUDPTestName = @"RtspUnicastUDP";
        public const string RtspOverTcpTestName = @"RtspOverTcp";
        public const string RTSPStreamOverHTTPTestName = @"RTSPStreamOverHTTP";
        public const string RTSPStreamOverTCPTestName = @"RTSPStreamOverTCP";

        // Built once in the constructor from configuration and reused by every
        // RenderingEngine.Init call in DoRtspTest.
        protected readonly RenderingEngine.InitParams m_renderingEngineInitParams;

        // Returns false to skip the stream only when no resolution is advertised; a missing
        // framerate just adds a WARNING intermediate result naming the stream.
        protected override bool PreRtspTestChecks(XmlInterface.EntityCaps videoStream, CompositeTestResult result)
        {
            // Reset first so a GOP from a previously tested stream does not carry over when this
            // one has none.
            m_expectedGop = 0;

            // Read through the indexer with no Contains check, unlike resolution and GOP.
            m_currentCodec = videoStream.Params[ParameterType.CODEC].Value;

            if (videoStream.Params.Contains(ParameterType.RESOLUTION))
            {
                m_expectedResolution = videoStream.Params[ParameterType.RESOLUTION].Value;
            }
            else
            {
                LogFailure("Failed to get current stream resolution, current stream test skipped.");
                return false;
            }

            // When TryGetValue fails, its out value is replaced by the unknown-framerate marker,
            // so framerate checks can tell "not given" from a real number.
            if (!videoStream.Params.TryGetValue(ParameterType.FRAMERATE, out m_expectedFramerate))
            {
                m_expectedFramerate = UNKNOWN_FRAMERATE;
                var warning = "WARNING: Framerate not specified by the unit. The framerate will not be verified.";
                Log(warning);
                result.AddIntermediateResult(new TestResult("Warning", "Warning", ResultStatus.WARNING, warning + " Stream :" + videoStream.Name, ""));
            }

            if (videoStream.Params.Contains(ParameterType.ENCODER_GOP))
            {
                // A non-numeric GOP value makes int.Parse throw, and this method does not catch
                // it.
                m_expectedGop = int.Parse(videoStream.Params[ParameterType.ENCODER_GOP].Value);
            }

            return true;
        }

        // Appends the expected values indented twice; for example a framerate of 30 and a GOP of
        // 60 add "Framerate : 30" and "GOP        :60" after the resolution line.
        protected override void LogAdditionalParameters(StringBuilder desc)
        {
            var descBuilder = new TestOutputBuilder();
            descBuilder.Indent().Indent();
            descBuilder.AppendLine("Resolution: " + m_expectedResolution);

            if (m_expectedFramerate != UNKNOWN_FRAMERATE)
            {
                descBuilder.AppendLine("Framerate : " + m_expectedFramerate);
            }
            else
            {
                descBuilder.AppendLine("Framerate : unknown");
            }

            if (m_expectedGop != 0)
            {
                descBuilder.AppendLine("GOP        :" + m_expectedGop);
            }

            desc.AppendLine(descBuilder.Sb.ToString());
        }

        // Checks run in order (response status, trace, then non-empty URI) and the first failure
        // throws a TestCaseException with ERROR status.
        protected void ValidateStreamUri(UnitDriverBase.ResponseMsg responseMsg, string streamUri)
        {
            if (!responseMsg.IsOk())
            {
                throw new TestCaseException(ResultStatus.ERROR, "Problem encountered with the response");
            }

            if (!IsTraceOk())
            {
                throw new TestCaseException(ResultStatus.ERROR, "Problem encountered with the trace");
            }

            if (string.IsNullOrEmpty(streamUri))
            {
                throw new TestCaseException(ResultStatus.ERROR, "GetStreamURI failed");
            }
        }

        // Maps the receiving connection's type to the graph's network transport: UDPTransmitter
        // gives Udp, RtpSender gives Tcp, and every other value gives Undefined.
        protected static NetworkTransports GetRtspTransport(ConnectionType connType)
        {
            switch (connType)
            {
                case ConnectionType.UDPTransmitter:
                    return NetworkTransports.Udp;
                case ConnectionType.RtpSender:
                    return NetworkTransports.Tcp;
                default:
                    return NetworkTransports.Undefined;
            }
        }

        // Reads the rendering window's maximum width and height and the time between saved frames
        // from the engine configuration.
        protected DriverVideoRenderingTestSuite(InitializationParameters initializationParameters, TestEngine engine)
            : base(initializationParameters, engine)
        {
            m_renderingEngineInitParams = new RenderingEngine.InitParams
            {
                MaxWindowWidth = m_engine.Config.GetInt("Video.Rendering.RenderingWindow.MaxWindowWidth"),
                MaxWindowHeight = m_engine.Config.GetInt("Video.Rendering.RenderingWindow.MaxWindowHeight"),
                TimeBetweenSavedFrames = m_engine.Config.GetInt("Video.Rendering.TimeBetweenSavedFrames")
            };
        }

        // Exceptions from the whole body are handed to TestCaseException.GenericHandler with
        // result and desc, so failures are recorded in the returned result.
        protected override async Task<AbsTestResult> DoRtspTest(ConnectionType transportType, SdpMediaFormat sdpCompressionType, string streamUri, Guid streamGuid, StreamSetup onvifStreamSetup, StringBuilder desc, ushort port, string multicastAddress, CancellationToken cancellationToken)
        {
            var responseMsg = new UnitDriverBase.ResponseMsg();
            var result = new TestResult();
            // Left null until constructed so the outer finally disposes it only if construction
            // succeeded.
            GuctDecodingGraphManager graphManager = null;
            var renderingEngine = new RenderingEngine();

            try
            {
                ValidateStreamUri(responseMsg, streamUri);
                desc.AppendLine("SUCCESS: Streaming URI is correct : " + streamUri);

                var data = new StringBuilder();
                var compressionType = RtspClientHelpers.GetCompressionTypeForMediaFormat(sdpCompressionType);

                FromRtspClientCallbacks callbacks = null;
                GenericPlusRtspClientMgr rtspClient = null;

                // The current step label is kept so later progress labels can be built as suffixes
                // of it.
                var encoderStream = m_engine.ProgressStepName;
                m_engine.ProgressStepName = encoderStream + " > Initializing GuctRenderingGraphManager";

                // The UDP flag comes from the stream setup's transport protocol; the expected
                // framerate and streaming duration are also passed to the graph.
                graphManager = new GuctDecodingGraphManager(onvifStreamSetup.Transport.Protocol == TransportProtocol.UDP, m_expectedFramerate, TimeSpan.FromMilliseconds(StreamingDuration), m_engine.SessionName);

                var guctGraph = graphManager.Graph;
                if (null == guctGraph)
                {
                    throw new TestCaseException(ResultStatus.ERROR, "Cannot retrieve the rendering graph from the graph manager", (int)ErrorCode.RegisterCamera_IntoGraph_Failed);
                }

                // The as-cast gives null when the graph's sink is some other type, which the next
                // check turns into an ERROR.
                var renderingFrameSink = guctGraph.FrameSink as RenderingFrameSink;

                if (null == renderingFrameSink)
                {
                    throw new TestCaseException(ResultStatus.ERROR, "RenderingFrameSink is not initialized", (int)ErrorCode.RegisterCamera_IntoGraph_Failed);
                }

                // The rendering engine is attached to the sink before any RTP data is posted to
                // the graph.
                renderingEngine.Init(renderingFrameSink, m_renderingEngineInitParams, streamUri, cancellationToken);

                try
                {
                    rtspClient = new GenericPlusRtspClientMgr();
                    var sourceUri = new MediaUri { Uri = streamUri };
                    // The port parameter is overwritten on the next line with the RTSP port parsed
                    // from the URI, so the original receiving port is kept here.
                    var receivingPort = port;

                    string contentBase;
                    // The final flag is true only for TcpTransmitter.
                    RtspClientHelpers.GetRtspPortAndContentBaseFromUri(sourceUri, out port, out contentBase, transportType == ConnectionType.TcpTransmitter);
                    var connection = RtspClientHelpers.StartRtspManager(rtspClient, m_engine, port, compressionType);

                    callbacks = new FromRtspClientCallbacks();

                    // Both events are set by the callbacks and stay set once signalled, so the
                    // later waits return at once if the signal already came during the first
                    // stream run.
                    var sdpReceived = new ManualResetEventSlim(false);
                    var playResponseReceived = new ManualResetEventSlim(false);

                    // Records the SDP in the description text, stores it in m_sdp, and posts it to
                    // the graph, logging any warnings the graph reports.
                    callbacks.ReceiveSdpData = (string sdp) =>
                    {
                        OnSdpDataReceived(data, sdp);
                        m_sdp = sdp;
                        var warning = new StringBuilder();
                        graphManager.PostSdp(sdp, false, warning);
                        if (warning.Length > 0)
                        {
                            LogWarning(warning.ToString());
                        }

                        sdpReceived.Set();
                        return true; //disregard
                    };

                    // Counted inside the RTP callback; any non-zero count later turns a SUCCESS
                    // result into a WARNING.
                    var nbBadRtpPackets = 0;
                    callbacks.ReceiveRTPData = packet =>
                    {

                        // A null packet, header or payload is counted as bad and never posted to
                        // the graph.
                        if (packet?.Header == null || packet.Data == null)
                        {
                            nbBadRtpPackets++;
                            return false;
                        }

                        graphManager.PostRtpData(packet.Header, packet.Data);

                        return true; //disregard
                    };

                    callbacks.ReceiveRtspPlayResponseMsg = (timeRange, rtpInfo) =>
                    {
                        OnRtspPlayResponseReceived(data, rtpInfo);
                        playResponseReceived.Set();
                    };

                    // Callbacks are registered before StartStream so SDP and RTP data from the
                    // start of the session reach them.
                    rtspClient.RegisterStream(streamGuid, connection.TxAddr.ToString(), connection.TxPort, sdpCompressionType, contentBase, callbacks, RtspStreamMode.Strict);

                    // UDP, TCP and HTTP transmitters set up the graph on IPAddress.Any, RtpSender
                    // uses the multicast address, and any other transport type skips graph setup.
                    var receivingConnection = RtspClientHelpers.MakeReceivingConnection(receivingPort, multicastAddress, transportType, compressionType);
                    switch (transportType)
                    {
                        case ConnectionType.UDPTransmitter:
                        case ConnectionType.TcpTransmitter:
                        case ConnectionType.HttpTransmitter:
                            graphManager.Setup(GetRtspTransport(receivingConnection.ConnectionType), receivingConnection.RxPort, new Uri(streamUri), IPAddress.Any,IPAddress.Parse(m_engine.GetUnitConfig().IPAddress));
                            break;
                        case ConnectionType.RtpSender:
                            graphManager.Setup(GetRtspTransport(receivingConnection.ConnectionType), receivingConnection.RxPort, new Uri(streamUri), IPAddress.Parse(multicastAddress), IPAddress.Parse(m_engine.GetUnitConfig().IPAddress));
                            break;
                    }

                    // This first run, stopped after 10 cancellable seconds, gives the SDP callback
                    // time to set m_sdp before StartGraph; the second StartStream then feeds the
                    // running graph.
                    rtspClient.StartStream(streamGuid, receivingConnection, String.Empty, String.Empty);

                    await Task.Delay(10000, cancellationToken);

                    rtspClient.StopStream(streamGuid);

                    graphManager.StartGraph(m_sdp); //We are not calling StartGraph in Setup to be able to send the sdp before hand

                    // Waits one second, or less if cancellation is signalled; unlike Task.Delay it
                    // does not throw on cancellation.
                    cancellationToken.WaitHandle.WaitOne(1000);

                    rtspClient.StartStream(streamGuid, receivingConnection, String.Empty, String.Empty);

                    // Each wait allows SdpReceptionTimeout and throws OperationCanceledException
                    // if the token is cancelled.
                    if (!sdpReceived.Wait(RtspClientHelpers.SdpReceptionTimeout, cancellationToken))
                    {
                        throw new TestCaseException(ResultStatus.ERROR, "No SDP received", (int)ErrorCode.RegisterCamera_IntoGraph_Failed);
                    }

                    if (!playResponseReceived.Wait(RtspClientHelpers.SdpReceptionTimeout, cancellationToken))
                    {
                        throw new TestCaseException(ResultStatus.ERROR, "Did not receive a response to play command", (int)ErrorCode.RegisterCamera_IntoGraph_Failed);
                    }

                    desc.AppendLine(data.ToString());
                    // The label divides the configured Streaming.Duration by 1000 using integer
                    // division, so 15500 ms shows as 15 seconds; the actual wait uses
                    // StreamingDuration.
                    m_engine.ProgressStepName = encoderStream + " > Streaming for " + (m_engine.Config.GetInt("Streaming.Duration") / 1000) + " seconds";

                    await Task.Delay(StreamingDuration, cancellationToken);

                    rtspClient.StopStream(streamGuid);

                    // A session with SDP and a play response still fails if no frame reached the
                    // rendering sink.
                    if (renderingFrameSink.ReceivedFramesAmount == 0)
                    {
                        throw new TestCaseException(ResultStatus.ERROR, "No frames were decoded.", (int)ErrorCode.RegisterCamera_IntoGraph_Failed);
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Graph-side information is built with codec name and resolution requested and
                    // framerate set to false.
                    var graphInfo = new StreamInformation(guctGraph.GetStreamInformation(), codecName:true, resolution:true, framerate:false); //gop size does not seem to work anymore fps are an average
                    var expectedInfo = new StreamInformation(m_currentCodec, m_expectedResolution, m_expectedFramerate);
                    result = Validators.ValidateStreamValues(desc, graphInfo, expectedInfo);
                    // Bad packets only turn SUCCESS into WARNING; an ERROR or other status from
                    // validation is kept.
                    if (nbBadRtpPackets > 0)
                    {
                        desc.AppendLine("WARNING: " + $"Received {nbBadRtpPackets} RTP packets with missing data. Please verify the network trace.");
                        if (result.Status == ResultStatus.SUCCESS)
                        {
                            result.Status = ResultStatus.WARNING;
                        }
                    }

                    // Renderer errors, an internal corruption or failed frame saves, add their own
                    // lines and likewise only turn SUCCESS into WARNING.
                    if (renderingEngine.Renderer.ContainsErrors())
                    {
                        if (renderingEngine.Renderer.IsCorrupted)
                        {
                            desc.AppendLine("WARNING: The renderer encountered an internal error");
                        }

                        if (renderingEngine.Renderer.HasFailedAttemptsOfSavingAFrame())
                        {
                            desc.AppendLine("WARNING: The renderer couldn't save one or more frames");
                        }

                        if (result.Status == ResultStatus.SUCCESS)
                        {
                            result.Status = ResultStatus.WARNING;
                        }
                    }
                }
                finally
                {
                    // StopStream is called again even after a normal stop, then the client is
                    // stopped and disposed before the callbacks are disposed.
                    if (null != rtspClient)
                    {
                        rtspClient.StopStream(streamGuid);
                        rtspClient.Stop();
                        rtspClient.Dispose();
                    }

                    if (null != callbacks)
                    {
                        callbacks.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                // Cancellation also lands here, so a cancelled run is recorded through
                // GenericHandler rather than thrown to the caller.
                TestCaseException.GenericHandler(e, result, desc);
            }
            finally
            {
                if (graphManager != null)
                {
                    // Disposal goes through a helper that receives desc and result, so problems
                    // while releasing the graph can be reported in them.
                    StreamingHelpers.DisposeGraphManagerSafely(graphManager,desc, result);
                }

                renderingEngine?.Dispose();
            }

            return result;
        }
    }
}
