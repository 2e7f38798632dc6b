/*
 * Tests whether a unit's RTSP stream can be set up and whether media data arrives. DoRtspTest
 * starts a GenericPlusRtspClientMgr aimed at the unit, using RtspClientHelpers to parse the port
 * and content base and to read the address and login from the engine's unit config. It registers
 * callbacks that signal events and append lines to a shared StringBuilder, starts the stream, and
 * waits in turn for the SDP and then the PLAY response. For the unicast and multicast UDP
 * transports, a SocketListener task must receive three datagrams, and its outcome sets the status;
 * for the other transports, the status comes from the RTP callback and the error flags. A finally
 * block always stops and disposes the client and callbacks. StreamingHelpers adds conversions
 * between codec names, media formats and connection type strings, plus provider setup from
 * configurable parameters.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using ExtensionInterop; 
using ExtensionTests.Decoding.Video;
using RtspClientInterop;
using RTSPClientWrapper.RtspClientInterop;

using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Configurable;

using OnvifServicesLatest;

namespace DriversTests.Streaming
{
    /// <summary>
    /// SupportedTests lists the test order values this suite allows to run. The empty
    /// UnsupportedTests array excludes none.
    /// </summary>
    [TestSuiteDescription(Name = "Driver Video Streaming Suite", Path = "Driver.Streaming.Video", Order = 2)]
    [TestSuiteConfiguration(SupportedTests = new[]
    {
        4, 8, 2, 6,
        1, 5, 3, 7,
    }
    ,UnsupportedTests = new int[] { })]
    public abstract class DriverVideoStreamingTestSuite : DriverStreamingTestSuite
    {
        protected DriverVideoStreamingTestSuite(InitializationParameters initializationParameters, TestEngine engine) : base(initializationParameters, engine)
        {
        }

        // multicastPort is used as the local receive port for every transport, not only multicast.
        // multicastAddress is used only when transportType is MULTICAST_UDP.
        protected override async Task<AbsTestResult> DoRtspTest(ConnectionType transportType, SdpMediaFormat sdpCompressionType, string streamUri, Guid streamGuid, StreamSetup onvifStreamSetup, StringBuilder desc, ushort multicastPort, string multicastAddress, CancellationToken cancellationToken)
        {
            // Hands control back to the caller before the blocking waits below run on the
            // continuation.
            await Task.Yield();
            var result = new TestResult { Description = $"Testing Rtsp Stream for compression {sdpCompressionType} and transport {transportType}" };

            // Exceptions thrown inside, including the TestCaseException instances for missing SDP
            // or PLAY, reach GenericHandler only after the inner finally has torn down the client.
            try
            {
                var compressionType = RtspClientHelpers.GetCompressionTypeForMediaFormat(sdpCompressionType);
                FromRtspClientCallbacks fromRtspClientCallbacks = null;
                GenericPlusRtspClientMgr genericRtspClient = null;
                // These flags are written by the callbacks below and read only after the waits
                // have given the stream time to run.
                var receivedError = false;
                var receivedRTPData = false;
                Task<SocketListenerResult> listenForUdpPacketsTask = null;

                try
                {
                    genericRtspClient = new GenericPlusRtspClientMgr();

                    // With the HTTP tunnel, a URI without an explicit port falls back to port 80
                    // instead of 554.
                    RtspClientHelpers.GetRtspPortAndContentBaseFromUri(new MediaUri{Uri = streamUri}, out var unitRtspPort, out var requestContentBase, transportType == ConnectionType.RTSP_HTTP);
                    var outConnection = RtspClientHelpers.StartRtspManager(genericRtspClient, m_engine, unitRtspPort, compressionType);

                    fromRtspClientCallbacks = new FromRtspClientCallbacks();
                    // Each event lets this thread block until the matching callback fires. They
                    // are checked in the order SDP, PLAY, then RTP.
                    var sdpReceived = new ManualResetEventSlim(false);
                    var playResponseReceived = new ManualResetEventSlim(false);
                    var rtpDataReceived = new ManualResetEventSlim(false);

                    fromRtspClientCallbacks.ReceiveSdpData = delegate(string sdp) 
                    { 
                        OnSdpDataReceived(desc, sdp);
                        sdpReceived.Set();
                        return true;
                    };
                    fromRtspClientCallbacks.ReceiveRtcpByeMsg = delegate { desc.AppendLine("\tReceived Rtcp Bye"); };
                    fromRtspClientCallbacks.ReceiveRtcpSenderReportMsg = delegate(uint ssrc, DateTime time, uint timeStamp) { desc.AppendLine($"\tReceived RtcpSender Report:\n\t\tssrc: {ssrc}\n\t\tTime: {time}\n\t\tTimestamp: {timeStamp}"); };
                    fromRtspClientCallbacks.ReceiveRTPData = delegate 
                    { 
                        rtpDataReceived.Set();
                        return true; 
                    };
                    fromRtspClientCallbacks.ReceiveRtspPlayResponseMsg = delegate(RtspTimeRange timeRange, RtspRtpInfo rtpInfo)
                    {
                        OnRtspPlayResponseReceived(desc, rtpInfo);
                        playResponseReceived.Set();
                    };
                    // An error code of 0 is ignored, while any nonzero code marks the stream as
                    // failed.
                    fromRtspClientCallbacks.RtspErrorChannel = delegate(int errorCode)
                    {
                        if (errorCode != 0)
                        {
                            receivedError = true;
                            desc.AppendLine($"\tReceived error code: {errorCode}");
                        }

                        return true;
                    };
                    // Any string error counts as a failure, whatever its text.
                    fromRtspClientCallbacks.RtspErrorChannelStr = delegate(string errorMessage)
                    {
                        receivedError = true;
                        desc.AppendLine("\tReceived error message: " + errorMessage);
                        return true;
                    };
                    fromRtspClientCallbacks.RtspPlaybackStreamStarted = delegate { desc.AppendLine("\tReceived playback stream started"); };

                    // The unit's address and port come from the connection that StartRtspManager
                    // built, so StartRtspManager must run before this call.
                    genericRtspClient.RegisterStream(streamGuid, outConnection.TxAddr.ToString(), outConnection.TxPort, sdpCompressionType, requestContentBase,
                        fromRtspClientCallbacks, RtspStreamMode.MPEG4MSGSTREAMIDLE);

                    var receivingConnection = RtspClientHelpers.MakeReceivingConnection(multicastPort, multicastAddress, transportType, compressionType);
                    // Only the two UDP transports get a socket listener. RTSP_TCP and RTSP_HTTP
                    // leave the task null, so their status is taken from the callbacks in the else
                    // branch further down.
                    switch (transportType)
                    {
                        case ConnectionType.UNICAST_UDP:
                            // The listener is started before StartStream and runs on a thread-pool
                            // thread, where it blocks in Receive on the receiving connection's
                            // port.
                            listenForUdpPacketsTask = Task<SocketListenerResult>.Factory.StartNew(() => SocketListener.StartUDPListener(receivingConnection.RxPort, desc), cancellationToken);
                            break;
                        case ConnectionType.MULTICAST_UDP:
                            listenForUdpPacketsTask = Task<SocketListenerResult>.Factory.StartNew(() => SocketListener.StartUDPListener(receivingConnection.RxPort, desc,multicastAddress,true), cancellationToken);
                            break;
                        default:                            
                            break;
                    }
                    genericRtspClient.StartStream(streamGuid, receivingConnection);                    

                    // Waits up to 12000 ms. A cancelled token makes Wait throw
                    // OperationCanceledException, which the outer catch handles.
                    if (!sdpReceived.Wait(RtspClientHelpers.SdpReceptionTimeout, cancellationToken))
                    {
                        throw new TestCaseException(ResultStatus.FAILED, "No SDP received", 8);
                    }

                    // The PLAY response wait reuses the SDP timeout of 12000 ms and starts only
                    // after the SDP has arrived.
                    if (!playResponseReceived.Wait(RtspClientHelpers.SdpReceptionTimeout, cancellationToken))
                    {
                        throw new TestCaseException(ResultStatus.FAILED, "Did not receive a response to play command", 8);
                    }

                    if (listenForUdpPacketsTask != null)
                    {
                        // WaitAny does not throw on timeout, so completion is checked explicitly.
                        // The listener finishes on its own after three datagrams or after a failed
                        // receive, whose timeout is 20000 ms by default.
                        Task.WaitAny(new[]{ listenForUdpPacketsTask}, StreamingDuration, cancellationToken);            
                        if(listenForUdpPacketsTask.IsCompleted)
                            result.Status = SocketListener.GetResultStatusFromSocketListenerResult(listenForUdpPacketsTask.Result, desc);
                        else
                            throw new TestCaseException(ResultStatus.FAILED, $"The RTP Packet Listener encountered an exception. {listenForUdpPacketsTask.Exception?.Message ?? string.Empty}");

                        // An early return here still runs the finally cleanup.
                        if (MustBeInterrupted(result))
                        {
                            return result;
                        }
                    }
                    else
                    {
                        // Reached only for transports without a listener. The ONVIF stream setup's
                        // transport protocol decides how RTP arrival is judged.
                        if (onvifStreamSetup.Transport.Protocol != TransportProtocol.UDP)
                        {
                            // Waits up to 13000 ms for the first RTP callback. receivedRTPData is
                            // true only if that callback fired.
                            rtpDataReceived.Wait(RtspClientHelpers.RtpReceptionTime, cancellationToken);
                            if (rtpDataReceived.IsSet)
                                receivedRTPData = true;
                        }
                        else
                        {
                            // When the setup protocol is UDP, this branch waits the full 13000 ms,
                            // or less if cancelled, and then sets receivedRTPData true without
                            // consulting the RTP callback.
                            cancellationToken.WaitHandle.WaitOne(RtspClientHelpers.RtpReceptionTime);
                            receivedRTPData = true;
                        }

                        desc.AppendLine("\t" + (receivedRTPData ? "SUCCESS: Data received" : "FAILURE: No data received"));

                        // Success needs RTP data and no error callback. For example, receiving
                        // data with an error code of 5 still gives FAILED.
                        result.Status = !receivedError && receivedRTPData ? ResultStatus.SUCCESS : ResultStatus.FAILED;
                    }
                }
                finally
                {
                    // Teardown order is: stop the stream, stop the client, dispose the client,
                    // then dispose the callbacks.
                    if (genericRtspClient != null)
                    {
                        genericRtspClient.StopStream(streamGuid);
                        genericRtspClient.Stop();
                        genericRtspClient.Dispose();
                    }
                    if (fromRtspClientCallbacks != null)
                    {
                        fromRtspClientCallbacks.Dispose();
                    }
                    if (listenForUdpPacketsTask != null)
                    {
                        // Waits a further StreamingDuration for an unfinished listener, so its
                        // socket is closed by the time the test returns.
                        if(!listenForUdpPacketsTask.IsCompleted)
                            listenForUdpPacketsTask.Wait(StreamingDuration, cancellationToken);
                    }
                }
            }
            catch (Exception ex)
            {
                // Converts any exception into a status and description text on result.
                TestCaseException.GenericHandler(ex, result, desc);
            }

            return result;
        }
    }

    /// <summary>
    /// Shared RTSP setup helpers. The timeout and reception constants are in milliseconds, as
    /// passed to the Wait calls.
    /// </summary>
    public static class RtspClientHelpers
    {
        public const ushort RtspDefaultPort = 554;
        public const ushort HttpDefaultPort = 80;
        public const ushort DefaultLocalRtpPort = 15680;
        public const string DefaultMulticastAddress = "224.23.58.45";
        public const int SdpReceptionTimeout = 12000;
        public const int RtpReceptionTime    = 13000;

        /// <summary>
        /// Only the four video formats have a specific mapping. Any other format, such as an audio
        /// format, falls back to CompressionType.VIDEO.
        /// </summary>
        public static CompressionType GetCompressionTypeForMediaFormat(SdpMediaFormat sdpCompressionType)
        {
            switch (sdpCompressionType)
            {
                case SdpMediaFormat.RTPENCODED_H264:
                    return CompressionType.H264;
                case SdpMediaFormat.RTPENCODED_JPEG:
                    return CompressionType.JPEG;
                case SdpMediaFormat.RTPENCODED_MP4V_ES:
                    return CompressionType.MPEG4;
                case SdpMediaFormat.RTPENCODED_H265:
                    return CompressionType.H265;
                default:
                    break;
            }
            return CompressionType.VIDEO;
        }

        public static void GetRtspPortAndContentBaseFromUri(MediaUri uri, out ushort port, out string contentBase, bool httpTunnel = false)
        {
            var defaultPort = httpTunnel ? HttpDefaultPort : RtspDefaultPort;

            var parts = Regex.Replace(uri.Uri, @"\Ahttp://|\Artsp://", "").Split(new []{ '/' }, 2);
            contentBase = parts.Length > 1 ? parts[1] : string.Empty;
            parts = parts[0].Split(new []{ ':' });
            port = defaultPort;
            // A failed TryParse leaves port at 0, so the default is assigned again. For example,
            // "cam:abc" gives 554.
            if (parts.Length > 1 && !ushort.TryParse(parts[1], out port))
            {
                port = defaultPort;
            }
        }

        /// <summary>
        /// Builds the outgoing RTSP connection to the unit's configured IP and starts the client
        /// with the configured credentials. The returned connection supplies the address and port
        /// to RegisterStream.
        /// </summary>
        public static NetworkConnection StartRtspManager(GenericPlusRtspClientMgr rtspClient, TestEngine testEngine, ushort unitRtspPort, CompressionType compressionType)
        {
            var outConnection = new NetworkConnection();
            outConnection.CompressionType = compressionType;
            outConnection.ConnectionType = ExtensionInterop.ConnectionType.RTSP;
            // IPAddress.Parse throws FormatException if the configured address is not a literal IP
            // address.
            outConnection.TxAddr = IPAddress.Parse(testEngine.GetUnitConfig().IPAddress);
            outConnection.TxPort = unitRtspPort;

            var configuration = new UnitLoginConfig {Username = testEngine.GetUnitConfig().UserName, Password = testEngine.GetUnitConfig().Password};
            rtspClient.Start(outConnection, configuration);

            return outConnection;
        }

        /// <summary>
        /// For multicast, this overload takes the group address and port from the profile's video
        /// encoder multicast settings. Otherwise it uses DefaultMulticastAddress and port 15680.
        /// </summary>
        public static NetworkConnection MakeReceivingConnection(Profile onvifProfile, ConnectionType transportType, CompressionType compressionType)
        {
            return new NetworkConnection
            {
                TxAddr = IPAddress.Parse(transportType == ConnectionType.MULTICAST_UDP ? onvifProfile.VideoEncoderConfiguration.Multicast.Address.IPv4Address : DefaultMulticastAddress),
                RxPort = transportType == ConnectionType.MULTICAST_UDP ? (ushort)onvifProfile.VideoEncoderConfiguration.Multicast.Port : DefaultLocalRtpPort,
                CompressionType = compressionType,
                ConnectionType = transportType
            };
        }

        /// <summary>
        /// The given port becomes RxPort for every transport type.
        /// </summary>
        public static NetworkConnection MakeReceivingConnection(ushort port, string multicastAddress, ConnectionType transportType, CompressionType compressionType)
        {
            return new NetworkConnection
            {
                TxAddr = IPAddress.Parse(transportType == ConnectionType.MULTICAST_UDP ? multicastAddress : DefaultMulticastAddress),
                RxPort = port,
                CompressionType = compressionType,
                ConnectionType = transportType
            };
        }
    }

    public static class SocketListener
    {
        /// <summary>
        /// Returns PacketsReceived only after three datagrams arrive, each within receiveTimeout,
        /// 20000 ms by default. A receive failure, including a timeout, gives FailedWhileListening,
        /// and a setup failure gives FailedToStart. The socket is closed in every case.
        /// </summary>
        public static SocketListenerResult StartUDPListener(int listeningPort, StringBuilder desc, string listeningAddress = "", bool multicast = false, int receiveTimeout = 20000)
        {
            UdpClient udpClient = null;
            try
            {
                var udp_remoteEndpoint = new IPEndPoint(IPAddress.Any, 0);
                IPAddress bindingAddress;

                if (multicast)
                {
                    // Multicast uses an IPv4 socket with ReuseAddress set, so the port can be
                    // shared with other sockets bound to it, and binds to IPAddress.Any.
                    udpClient = new UdpClient(AddressFamily.InterNetwork)
                    {
                        Client = {ReceiveTimeout = receiveTimeout}
                    };
                    udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    bindingAddress = IPAddress.Any;
                }
                else
                {
                    // Unicast uses an IPv6 socket with IPv6Only off, making it dual-mode so that
                    // IPv6Any also accepts IPv4 datagrams.
                    udpClient = new UdpClient(AddressFamily.InterNetworkV6)
                    {
                        Client = {ReceiveTimeout = receiveTimeout}
                    };
                    udpClient.Client.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                    bindingAddress = IPAddress.IPv6Any;
                }

                var localEndpoint = new IPEndPoint(bindingAddress, listeningPort);
                udpClient.Client.Bind(localEndpoint);
                if (multicast)
                {
                    // IPAddress.Parse throws on the default empty listeningAddress. That exception
                    // is caught below and reported as FailedToStart.
                    udpClient.JoinMulticastGroup(IPAddress.Parse(listeningAddress));
                }

                // Only the arrival of the three datagrams is checked; their contents are not
                // examined.
                for (var i = 0; i < 3; i++)
                {
                    try
                    {
                        var receivedData = udpClient.Receive(ref udp_remoteEndpoint);
                    }
                    catch (Exception ex)
                    {
                        desc.AppendLine("FAILURE: " + ex.Message);
                        return SocketListenerResult.FailedWhileListening;
                    }
                }
            }
            catch (Exception ex)
            {
                desc.AppendLine($"WARNING: Could not open a socket with these settings: listeningAddress: {listeningAddress}; listeningPort: {listeningPort}; isMulticast: {multicast}. Reason: {ex.Message}");
                return SocketListenerResult.FailedToStart;
            }
            finally
            {
                udpClient?.Close();
            }

            return SocketListenerResult.PacketsReceived;
        }

        /// <summary>
        /// FailedToStart maps to INCONCLUSIVE and adds no text, because the listener has already
        /// written a warning. Unknown values map to ABORTED.
        /// </summary>
        public static ResultStatus GetResultStatusFromSocketListenerResult(SocketListenerResult result, StringBuilder desc)
        {
            switch (result)
            {
                case SocketListenerResult.PacketsReceived:
                    desc.AppendLine("SUCCESS: Data received");
                    return ResultStatus.SUCCESS;
                case SocketListenerResult.FailedToStart:
                    return ResultStatus.INCONCLUSIVE;
                case SocketListenerResult.FailedWhileListening:
                    desc.AppendLine("FAILURE: No data received");
                    return ResultStatus.FAILED;
                default:
                    return ResultStatus.ABORTED;
            }
        }
    }

    public class StreamingHelpers
    {
        /// <summary>
        /// Holds one stream's fixed values, set once in the constructor. Only Name can change
        /// later.
        /// </summary>
        public class StreamInfo
        {
            public readonly Guid              m_streamGuid;
            public readonly SdpMediaFormat    m_mediaFormat;
            public readonly ushort            m_port;
            public readonly string            m_streamUri;
            public readonly string            m_multicastAddress;

            public string Name { get; set; }

            public StreamInfo(Guid guid, SdpMediaFormat mediaFormat, ushort port, string streamUri , string address,string name = null)
            {
                m_streamGuid = guid;
                m_mediaFormat = mediaFormat;
                m_port = port;
                m_streamUri = streamUri;
                m_multicastAddress = address;
                Name = name;
            }
        }
        /// <summary>
        /// Creates the port and multicast address providers from the ranges of the configurable parameters.
        /// </summary>
        public static void InitPortAndMulticastAddressProviders(ConfigurableParameters config, ref MulticastAddressProvider multicastAddressProvider, ref PortProvider portProvider)
        {
            // Reads the port range and the multicast range from the Streaming.* configurable
            // parameters. A missing key fails here, before any stream starts.
            portProvider = new PortProvider(config.GetInt("Streaming.PortRange.Start"), config.GetInt("Streaming.PortRange.End"));
            multicastAddressProvider = new MulticastAddressProvider(config.GetString("Streaming.MulticastRange.Start"), config.GetString("Streaming.MulticastRange.End"));
        }

        /// <summary>
        /// Disposes the graph manager; a failure is reported in the description and turns a success into a warning.
        /// </summary>
        public static void DisposeGraphManagerSafely(GuctDecodingGraphManager graphManager, StringBuilder desc, TestResult result)
        {
            try
            {
                graphManager.Dispose();
            }
            catch (Exception ex)
            {
                desc.AppendLine("WARNING: Could not dispose the decoding graph: " + ex.Message);
                // Only a SUCCESS is downgraded. FAILED and other statuses are left unchanged.
                if (result.Status == ResultStatus.SUCCESS)
                {
                    result.Status = ResultStatus.WARNING;
                }
            }
        }

        /// <summary>
        /// Checks whether the list text contains the lowercase token for the type. For example,
        /// "unicast_udp,rtsp_tcp" with MULTICAST_UDP gives false.
        /// </summary>
        public static bool IsConnectionTypeSupported(string connectionTypeList, ConnectionType connectionType)
        {
            var connectionTypeString = ConnectionTypeToString(connectionType);            
            return connectionTypeList.Contains(connectionTypeString);
        }

        /// <summary>
        /// Matching ignores case through ToUpper, so "hevc" maps to H265. An unknown codec returns
        /// -1 cast to SdpMediaFormat, and a null codec throws NullReferenceException.
        /// </summary>
        public static SdpMediaFormat CodecToMediaFormat(string mediaCodec)
        {
            switch (mediaCodec.ToUpper())
            {
                case "HEVC":
                    return SdpMediaFormat.RTPENCODED_H265;
                case "H264":
                    return SdpMediaFormat.RTPENCODED_H264;
                case "MJPEG":
                    return SdpMediaFormat.RTPENCODED_JPEG;
                case "MPEG4":
                    return SdpMediaFormat.RTPENCODED_MP4V_ES;
                case "AAC":
                    return SdpMediaFormat.RTPENCODED_MP4A_LATM;
                case "G711":
                    return SdpMediaFormat.RTPENCODED_PCMU;
                default:
                    return (SdpMediaFormat)(-1);
            }
        }

        /// <summary>
        /// Produces the lowercase tokens that IsConnectionTypeSupported searches for. Any other
        /// type gives an empty string.
        /// </summary>
        public static string ConnectionTypeToString(ConnectionType connectionType)
        {
            switch (connectionType)
            {
                case ConnectionType.UNICAST_UDP:
                    return "unicast_udp";
                case ConnectionType.MULTICAST_UDP:
                    return "multicast_udp";
                case ConnectionType.RTSP_TCP:
                    return "rtsp_tcp";
                case ConnectionType.RTSP_HTTP:
                    return "rtsp_http";
                default:
                    return string.Empty;
            }
        }
    }
}
