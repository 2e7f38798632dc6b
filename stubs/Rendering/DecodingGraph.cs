// Stand-in for the decoding graph: reads codec, resolution and framerate from the SDP and counts the frames (RTP marker bits) it gets once started.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Genetec.Media.Graph;
using Genetec.UnitCertificationTool.CertificationTestEngine.Decoding;
using Genetec.UnitCertificationTool.Utils.Networking;
using RTSPClientWrapper.RtspClientInterop;

namespace Genetec.UnitCertificationTool.Utils.Networking
{
    public enum NetworkTransports
    {
        Undefined,
        Udp,
        Tcp
    }
}

namespace Genetec.Sentinel.Common.Config.Enumerations
{
    public enum ErrorCode
    {
        RegisterCamera_IntoGraph_Failed = 1
    }
}

namespace Genetec.Media.Graph
{
    public class RenderingFrameSink
    {
        private int m_receivedFrames;

        public int ReceivedFramesAmount => m_receivedFrames;

        // A frame's size in bytes and whether all its packets arrived in sequence.
        internal event Action<int, bool> FrameReceived;

        internal void OnFrame(int size, bool complete)
        {
            Interlocked.Increment(ref m_receivedFrames);
            FrameReceived?.Invoke(size, complete);
        }
    }
}

namespace ExtensionTests.Decoding.Video
{
    public class GuctDecodingGraph
    {
        private readonly object m_lock = new object();
        private readonly Stopwatch m_clock = Stopwatch.StartNew();
        private string m_codec;
        private string m_resolution;
        private double m_sdpFramerate = -1;
        private int m_payloadType = -1;
        private bool m_started;
        private int m_lastSequence = -1;
        private int m_frameBytes;
        private bool m_frameComplete = true;
        private int m_frames;
        private TimeSpan m_firstFrame;
        private TimeSpan m_lastFrame;

        internal GuctDecodingGraph(RenderingFrameSink frameSink)
        {
            FrameSink = frameSink;
        }

        public RenderingFrameSink FrameSink { get; private set; }

        internal bool HasSdp => m_codec != null;

        // Codec and resolution as read from the SDP; framerate from the SDP, else measured over the frames counted.
        public StreamInformation GetStreamInformation()
        {
            lock (m_lock)
            {
                var framerate = m_sdpFramerate > 0 ? (int)Math.Round(m_sdpFramerate) : -1;
                if (framerate < 0 && m_frames > 1 && m_lastFrame > m_firstFrame)
                {
                    framerate = (int)Math.Round((m_frames - 1) / (m_lastFrame - m_firstFrame).TotalSeconds);
                }

                return new StreamInformation(m_codec, m_resolution, framerate);
            }
        }

        internal void ReadSdp(string sdp, string mediaKind, StringBuilder warnings)
        {
            string codec = null;
            string resolution = null;
            double framerate = -1;
            var payloadType = -1;
            var inMedia = false;
            foreach (var rawLine in (sdp ?? string.Empty).Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("m=", StringComparison.Ordinal))
                {
                    if (inMedia)
                    {
                        break;
                    }

                    var fields = line.Substring(2).Split(' ');
                    inMedia = fields[0] == mediaKind;
                    if (inMedia && fields.Length > 3)
                    {
                        int.TryParse(fields[3], out payloadType);
                    }
                }
                else if (inMedia && line.StartsWith("a=rtpmap:", StringComparison.Ordinal))
                {
                    var parts = line.Substring(9).Split(new[] { ' ' }, 2);
                    if (parts.Length > 1 && parts[0] == payloadType.ToString())
                    {
                        codec = parts[1].Split('/')[0].Trim();
                    }
                }
                else if (inMedia && line.StartsWith("a=framesize:", StringComparison.Ordinal))
                {
                    var parts = line.Substring(12).Split(new[] { ' ' }, 2);
                    resolution = parts.Length > 1 ? ReadResolution(parts[1], '-') : resolution;
                }
                else if (inMedia && line.StartsWith("a=x-dimensions:", StringComparison.Ordinal))
                {
                    resolution = ReadResolution(line.Substring(15), ',');
                }
                else if (inMedia && line.StartsWith("a=framerate:", StringComparison.Ordinal))
                {
                    double.TryParse(line.Substring(12), NumberStyles.Float, CultureInfo.InvariantCulture, out framerate);
                }
            }

            if (codec == null && payloadType == 26)
            {
                codec = "JPEG";
            }

            if (payloadType < 0)
            {
                warnings.AppendLine("The SDP has no " + mediaKind + " media.");
            }
            else if (codec == null)
            {
                warnings.AppendLine("The SDP names no codec for payload type " + payloadType + ".");
            }

            if (payloadType >= 0 && resolution == null)
            {
                warnings.AppendLine("The SDP gives no resolution (a=framesize or a=x-dimensions).");
            }

            lock (m_lock)
            {
                m_codec = codec;
                m_resolution = resolution;
                m_sdpFramerate = framerate;
                m_payloadType = payloadType;
            }
        }

        private static string ReadResolution(string text, char separator)
        {
            var parts = text.Trim().Split(separator);
            return parts.Length == 2 && int.TryParse(parts[0], out var width) && int.TryParse(parts[1], out var height) ? width + "x" + height : null;
        }

        internal void Start()
        {
            lock (m_lock)
            {
                m_started = true;
            }
        }

        internal void Stop()
        {
            lock (m_lock)
            {
                m_started = false;
            }
        }

        // A frame ends on the RTP marker bit; a sequence gap inside it makes it incomplete.
        internal void OnRtp(RtpHeader header, byte[] data)
        {
            int frameSize;
            bool complete;
            lock (m_lock)
            {
                if (!m_started || header == null || data == null || (m_payloadType >= 0 && header.PayloadType != m_payloadType))
                {
                    return;
                }

                if (m_lastSequence >= 0 && header.SequenceNumber != (ushort)(m_lastSequence + 1))
                {
                    m_frameComplete = false;
                }

                m_lastSequence = header.SequenceNumber;
                m_frameBytes += data.Length;
                if (!header.Marker)
                {
                    return;
                }

                frameSize = m_frameBytes;
                complete = m_frameComplete;
                m_frameBytes = 0;
                m_frameComplete = true;
                m_lastFrame = m_clock.Elapsed;
                if (m_frames++ == 0)
                {
                    m_firstFrame = m_lastFrame;
                }
            }

            FrameSink.OnFrame(frameSize, complete);
        }
    }

    public class GuctDecodingGraphManager : IDisposable
    {
        private UdpClient m_socket;
        private Thread m_receiver;

        public GuctDecodingGraphManager(bool udp, int expectedFramerate, TimeSpan streamingDuration, string sessionName)
        {
            Graph = new GuctDecodingGraph(new RenderingFrameSink());
        }

        public GuctDecodingGraph Graph { get; private set; }

        public void PostSdp(string sdp, bool isAudio, StringBuilder warnings)
        {
            Graph.ReadSdp(sdp, isAudio ? "audio" : "video", warnings);
        }

        public void PostRtpData(RtpHeader header, byte[] data)
        {
            Graph.OnRtp(header, data);
        }

        // UDP transport or a multicast group: the graph receives the RTP itself on the port; otherwise it is posted the RTP.
        public void Setup(NetworkTransports transport, int port, Uri streamUri, IPAddress listenAddress, IPAddress sourceAddress)
        {
            var multicast = listenAddress.AddressFamily == AddressFamily.InterNetwork && (listenAddress.GetAddressBytes()[0] & 0xf0) == 0xe0;
            if (transport != NetworkTransports.Udp && !multicast)
            {
                return;
            }

            m_socket = new UdpClient(AddressFamily.InterNetwork);
            if (multicast)
            {
                m_socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            }

            m_socket.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            if (multicast)
            {
                m_socket.JoinMulticastGroup(listenAddress, IPAddress.Loopback);
            }

            var socket = m_socket.Client;
            m_receiver = new Thread(() => Receive(socket)) { IsBackground = true, Name = "Graph RTP " + port };
            m_receiver.Start();
        }

        // On the Socket itself: UdpClient.Receive throws NullReferenceException once Dispose has closed the client.
        private void Receive(Socket socket)
        {
            var buffer = new byte[65536];
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    var length = socket.ReceiveFrom(buffer, ref remote);
                    var packet = RtpPacket.Parse(buffer, length);
                    Graph.OnRtp(packet.Header, packet.Data);
                }
            }
            catch (SocketException)
            {
                // socket closed by Dispose
            }
            catch (ObjectDisposedException)
            {
                // socket closed by Dispose
            }
        }

        public void StartGraph(string sdp)
        {
            if (!Graph.HasSdp && sdp != null)
            {
                Graph.ReadSdp(sdp, "video", new StringBuilder());
            }

            Graph.Start();
        }

        public void Dispose()
        {
            Graph.Stop();
            m_socket?.Close();
            m_receiver?.Join(2000);
        }
    }
}
