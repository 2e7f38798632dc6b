// Stand-in for the simulated unit's RTSP server: DESCRIBE/SETUP/PLAY/TEARDOWN with Digest authentication; RTP over UDP unicast, loopback multicast, interleaved TCP and the RTSP-over-HTTP tunnel.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SimulatedUnit
{
    public sealed class RtspMedia
    {
        public string Codec;            // H264, H265/HEVC, MJPEG, MPEG4, G711, AAC
        public string Resolution;       // "640x480"; null for audio
        public int FrameRate;
        public string MulticastAddress;
        public int MulticastPort;
    }

    public sealed class RtspServer : IDisposable
    {
        private const int SessionTimeoutSeconds = 60;
        private const string Realm = "SimulatedUnit";

        // Codec names the unit may use → payload type, rtpmap encoding, clock rate, fmtp.
        private static readonly (string[] Names, Format Format)[] Codecs =
        {
            (new[] { "H264", "H.264", "AVC" }, new Format(false, 96, "H264", 90000, "packetization-mode=1;profile-level-id=42e01f")),
            (new[] { "H265", "H.265", "HEVC" }, new Format(false, 96, "H265", 90000, null)),
            (new[] { "MJPEG", "JPEG" }, new Format(false, 26, "JPEG", 90000, null)),
            (new[] { "MPEG4", "MPEG-4", "MP4V-ES" }, new Format(false, 96, "MP4V-ES", 90000, "profile-level-id=1")),
            (new[] { "G711", "G711U", "G.711", "PCMU" }, new Format(true, 0, "PCMU", 8000, null)),
            (new[] { "G711A", "PCMA" }, new Format(true, 8, "PCMA", 8000, null)),
            (new[] { "AAC", "MPEG4-GENERIC" }, new Format(true, 97, "MPEG4-GENERIC", 16000,
                "streamtype=5;profile-level-id=15;mode=AAC-hbr;config=1408;sizelength=13;indexlength=3;indexdeltalength=3")),
            (new[] { "AAC-LATM", "MPEG4-LATM", "MP4A-LATM" }, new Format(true, 97, "MP4A-LATM", 16000, "profile-level-id=15;object=2;cpresent=0;config=400028103FC0")),
        };

        private sealed class Request
        {
            public string Method;
            public string Url;
            public string Version;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public string Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;
        }

        // Where answers and interleaved RTP go (the RTSP connection, or the tunnel's GET) and the sessions that end with it.
        private sealed class Connection
        {
            public Stream Out;
            public IPAddress Remote;
            public readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();

            public void Write(byte[] data, int length)
            {
                lock (this)
                {
                    Out.Write(data, 0, length);
                    Out.Flush();
                }
            }
        }

        private sealed record Format(bool Audio, int PayloadType, string Encoding, int ClockRate, string Fmtp, int Width = 0, int Height = 0, int FrameRate = 50);

        private sealed class Session
        {
            public string Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            public string ControlUrl;
            public Format Format;
            public Connection Connection;
            public Socket Udp;
            public IPEndPoint Destination;
            public int Channel = -1;
            public ushort Seq = (ushort)RandomNumberGenerator.GetInt32(65536);
            public uint Timestamp = (uint)RandomNumberGenerator.GetInt32(int.MaxValue);
            public readonly uint Ssrc = (uint)RandomNumberGenerator.GetInt32(int.MaxValue);
            public CancellationTokenSource Playing;
            public long LastSeen = Environment.TickCount64;
        }

        private readonly IPAddress m_address;
        private readonly int m_port;
        private readonly Func<string, RtspMedia> m_lookup;
        private readonly string m_userName;
        private readonly string m_password;
        private readonly string m_nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        private readonly ConcurrentDictionary<TcpClient, bool> m_clients = new ConcurrentDictionary<TcpClient, bool>();
        private readonly ConcurrentDictionary<Session, bool> m_sessions = new ConcurrentDictionary<Session, bool>();
        private readonly ConcurrentDictionary<string, Connection> m_tunnels = new ConcurrentDictionary<string, Connection>();
        private TcpListener m_listener;
        private CancellationTokenSource m_stop = new CancellationTokenSource();

        // lookup: URI path (no leading '/', no query) → the stream's media, null for an unknown path. No user name: no authentication.
        public RtspServer(IPAddress address, int port, Func<string, RtspMedia> lookup, string userName, string password)
        {
            m_address = address ?? throw new ArgumentNullException(nameof(address));
            m_port = port;
            m_lookup = lookup ?? throw new ArgumentNullException(nameof(lookup));
            m_userName = userName;
            m_password = password ?? string.Empty;
        }

        // RTSP and the HTTP tunnel share the port; the first request line tells them apart.
        public void Start()
        {
            if (m_listener != null)
            {
                return;
            }

            m_stop = new CancellationTokenSource();
            var token = m_stop.Token;
            var listener = m_listener = new TcpListener(m_address, m_port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Task.Factory.StartNew(() =>
            {
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        var client = listener.AcceptTcpClient();
                        m_clients[client] = true;
                        Task.Factory.StartNew(() => Serve(client, token), TaskCreationOptions.LongRunning);
                    }
                }
                catch (Exception)
                {
                    // listener stopped
                }
            }, TaskCreationOptions.LongRunning);
        }

        public void Stop()
        {
            m_stop.Cancel();
            m_listener?.Stop();
            m_listener = null;
            foreach (var client in m_clients.Keys)
            {
                client.Close();
            }

            foreach (var session in m_sessions.Keys)
            {
                EndSession(session);
            }
        }

        public void Dispose() => Stop();

        // One TCP connection: RTSP requests, or one half of an HTTP tunnel (the GET carries answers and data, the POST base64 requests, the
        // x-sessioncookie ties them; the RTSP requests inside are authenticated). The sessions set up through it end with it.
        private void Serve(TcpClient client, CancellationToken token)
        {
            var connection = new Connection { Out = client.GetStream(), Remote = ((IPEndPoint)client.Client.RemoteEndPoint).Address };
            var target = connection;
            string cookie = null;
            StringBuilder base64 = null;
            var pending = new StringBuilder();
            var buffer = new byte[4096];
            try
            {
                client.NoDelay = true;
                for (int n; !token.IsCancellationRequested && pending.Length < 65536 && (n = connection.Out.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    (base64 ?? pending).Append(Encoding.Latin1.GetString(buffer, 0, n));
                    Decode(base64, pending);
                    for (var request = Next(pending); request != null; request = Next(pending))
                    {
                        var tunnelCookie = request.Header("x-sessioncookie") ?? string.Empty;
                        if (!request.Version.StartsWith("HTTP/", StringComparison.Ordinal))
                        {
                            Handle(request, target ?? throw new IOException("RTSP request on a tunnel's GET"));
                        }
                        else if (request.Method == "GET" && base64 == null)
                        {
                            m_tunnels[cookie = tunnelCookie] = connection;
                            target = null;
                            Write(connection, "HTTP/1.0 200 OK\r\nServer: SimulatedUnit\r\nConnection: close\r\nCache-Control: no-store\r\nPragma: no-cache\r\n" +
                                "Content-Type: application/x-rtsp-tunnelled\r\n\r\n");
                        }
                        else if (request.Method == "POST" && base64 == null && m_tunnels.TryGetValue(tunnelCookie, out target))
                        {
                            base64 = new StringBuilder(pending.ToString());
                            pending.Clear();
                            Decode(base64, pending);
                        }
                        else
                        {
                            Write(connection, "HTTP/1.0 404 Not Found\r\nContent-Length: 0\r\n\r\n");
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // connection closed or garbled
            }
            finally
            {
                if (cookie != null)
                {
                    m_tunnels.TryRemove(cookie, out _);
                }

                lock (connection.Sessions)
                {
                    foreach (var session in connection.Sessions.Values)
                    {
                        EndSession(session);
                    }

                    connection.Sessions.Clear();
                }

                m_clients.TryRemove(client, out _);
                client.Close();
            }
        }

        private void Handle(Request request, Connection connection)
        {
            var cseq = request.Header("CSeq") ?? "0";
            var sessionId = (request.Header("Session") ?? string.Empty).Split(';')[0].Trim();
            Session session;
            lock (connection.Sessions)
            {
                connection.Sessions.TryGetValue(sessionId, out session);
            }

            if (session != null)
            {
                session.LastSeen = Environment.TickCount64;
            }

            var path = PathOf(request.Url);
            if (request.Method == "OPTIONS")
            {
                Respond(connection, cseq, "200 OK", "Public: OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN, GET_PARAMETER, SET_PARAMETER\r\n");
            }
            else if (!Authorized(request))
            {
                Respond(connection, cseq, "401 Unauthorized", "WWW-Authenticate: Digest realm=\"" + Realm + "\", nonce=\"" + m_nonce + "\"\r\n");
            }
            else if (session == null && (sessionId.Length > 0 || request.Method == "PLAY" || request.Method == "TEARDOWN"))
            {
                Respond(connection, cseq, "454 Session Not Found");
            }
            else if (request.Method == "DESCRIBE" || request.Method == "SETUP")
            {
                var media = m_lookup(path);
                var format = FormatOf(media);
                if (format == null)
                {
                    Respond(connection, cseq, "404 Not Found");
                }
                else if (request.Method == "DESCRIBE")
                {
                    var contentBase = BaseOf(request.Url) + path + "/";
                    Respond(connection, cseq, "200 OK", "Content-Base: " + contentBase + "\r\nContent-Type: application/sdp\r\n", null, Sdp(format));
                }
                else
                {
                    var created = new Session { ControlUrl = request.Url, Format = format, Connection = connection };
                    var transport = Setup(request.Header("Transport") ?? string.Empty, media, created);
                    if (transport == null)
                    {
                        Respond(connection, cseq, "461 Unsupported Transport");
                        return;
                    }

                    if (session != null)
                    {
                        created.Id = session.Id;
                        EndSession(session);
                    }

                    lock (connection.Sessions)
                    {
                        connection.Sessions[created.Id] = created;
                    }

                    m_sessions[created] = true;
                    Respond(connection, cseq, "200 OK", "Transport: " + transport + ";ssrc=" + created.Ssrc.ToString("X8") + "\r\n", created);
                }
            }
            else if (request.Method == "PLAY")
            {
                var range = request.Header("Range");
                range = range != null && range.StartsWith("clock=", StringComparison.OrdinalIgnoreCase) ? range : "npt=0.000-";
                lock (session)
                {
                    Respond(connection, cseq, "200 OK", "Range: " + range + "\r\nRTP-Info: url=" + session.ControlUrl + ";seq=" + session.Seq + ";rtptime=" + session.Timestamp + "\r\n",
                        session);
                    if (session.Playing == null && m_sessions.ContainsKey(session)) // once: a second PLAY only answers
                    {
                        session.Playing = CancellationTokenSource.CreateLinkedTokenSource(m_stop.Token);
                        var token = session.Playing.Token;
                        // the unit's own sender thread: the host process's thread pool (its suites block pool threads) must not pace the stream
                        new Thread(() => SendRtp(session, token)) { IsBackground = true, Name = "RTP " + session.ControlUrl }.Start();
                    }
                }
            }
            else if (request.Method == "TEARDOWN")
            {
                lock (connection.Sessions)
                {
                    connection.Sessions.Remove(session.Id);
                }

                EndSession(session);
                Respond(connection, cseq, "200 OK");
            }
            else if (request.Method == "GET_PARAMETER" || request.Method == "SET_PARAMETER")
            {
                Respond(connection, cseq, "200 OK", null, session);
            }
            else
            {
                Respond(connection, cseq, "501 Not Implemented");
            }
        }

        // Prepares the session's sender and gives the Transport to answer; null for a transport it cannot serve.
        private string Setup(string transport, RtspMedia media, Session session)
        {
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in transport.Split(',')[0].Split(';'))
            {
                var kv = part.Trim().Split(new[] { '=' }, 2);
                parameters[kv[0]] = kv.Length > 1 ? kv[1].Trim() : string.Empty;
            }

            string Get(string name, string fallback) => parameters.TryGetValue(name, out var value) ? value : fallback;
            if (parameters.ContainsKey("RTP/AVP/TCP") || parameters.ContainsKey("interleaved"))
            {
                session.Channel = int.TryParse(Get("interleaved", "0").Split('-')[0], out var channel) && channel >= 0 && channel < 255 ? channel : 0;
                return "RTP/AVP/TCP;unicast;interleaved=" + session.Channel + "-" + (session.Channel + 1);
            }

            // Unicast goes to the client's own address; multicast only to an IPv4 group, on the loopback interface with TTL 1.
            var multicast = parameters.ContainsKey("multicast");
            var destination = session.Connection.Remote;
            var ports = (multicast ? Get("port", media.MulticastPort.ToString()) : Get("client_port", string.Empty)).Split('-');
            if (!int.TryParse(ports[0], out var port) || port <= 0 || port > 65534 ||
                multicast && (!IPAddress.TryParse(Get("destination", media.MulticastAddress), out destination) ||
                    destination.AddressFamily != AddressFamily.InterNetwork || (destination.GetAddressBytes()[0] & 0xf0) != 0xe0))
            {
                return null;
            }

            session.Destination = new IPEndPoint(destination, port);
            session.Udp = new Socket(destination.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            if (multicast)
            {
                session.Udp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
                session.Udp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
                session.Udp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
            }

            var any = destination.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any;
            session.Udp.Bind(new IPEndPoint(m_address.AddressFamily == destination.AddressFamily ? m_address : any, 0));
            var serverPort = ((IPEndPoint)session.Udp.LocalEndPoint).Port;
            return multicast
                ? "RTP/AVP;multicast;destination=" + destination + ";port=" + port + "-" + (port + 1) + ";ttl=1"
                : "RTP/AVP;unicast;client_port=" + port + "-" + (port + 1) + ";server_port=" + serverPort + "-" + (serverPort + 1);
        }

        private void EndSession(Session session)
        {
            lock (session)
            {
                session.Playing?.Cancel();
                session.Udp?.Dispose();
                m_sessions.TryRemove(session, out _);
            }
        }

        // Frames at the stream's rate (audio: 50 packets/s, the Format's default), each in 1 to 3 packets, the last marked; ends with the session, its connection or the server.
        private void SendRtp(Session session, CancellationToken token)
        {
            var format = session.Format;
            var clock = Stopwatch.StartNew();
            var buffer = new byte[4 + 12 + 1500];
            try
            {
                for (long frame = 0; !token.IsCancellationRequested; frame++)
                {
                    if (Environment.TickCount64 - session.LastSeen > 2000L * SessionTimeoutSeconds)
                    {
                        EndSession(session); // no keep-alive
                        return;
                    }

                    var packets = format.Audio ? 1 : 1 + (int)(frame % 3);
                    for (var i = 0; i < packets; i++)
                    {
                        var length = 12 + Payload(format, buffer.AsSpan(16), format.Audio ? format.ClockRate / 50 : 200 + (int)((frame * 53 + i * 97) % 300), i, packets);
                        buffer[0] = (byte)'$';
                        buffer[1] = (byte)session.Channel;
                        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(2), (ushort)length);
                        buffer[4] = 0x80; // RTP v2, no padding, extension or CSRC
                        buffer[5] = (byte)((i == packets - 1 ? 0x80 : 0) | format.PayloadType);
                        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(6), session.Seq++);
                        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(8), session.Timestamp);
                        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(12), session.Ssrc);
                        if (session.Channel >= 0)
                        {
                            session.Connection.Write(buffer, 4 + length);
                        }
                        else
                        {
                            session.Udp.SendTo(buffer, 4, length, SocketFlags.None, session.Destination);
                        }
                    }

                    session.Timestamp += (uint)(format.ClockRate / format.FrameRate);
                    var wait = (frame + 1) * 1000.0 / format.FrameRate - clock.Elapsed.TotalMilliseconds;
                    if (wait > 0 && token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(wait)))
                    {
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // stopped, or the receiver's connection is gone
            }
        }

        // A payload shaped like the codec's packetization (H.264 FU-A, H.265 FU, RFC 2435 header, G.711 silence); gives its length.
        private static int Payload(Format format, Span<byte> payload, int size, int index, int count)
        {
            var fragment = (byte)((index == 0 ? 0x80 : 0) | (index == count - 1 ? 0x40 : 0));
            var header = format.Encoding switch
            {
                "H264" => count == 1 ? new byte[] { 0x65 } : new byte[] { 0x7c, (byte)(fragment | 5) },
                "H265" => count == 1 ? new byte[] { 19 << 1, 1 } : new byte[] { 49 << 1, 1, (byte)(fragment | 19) },
                "JPEG" => new byte[] { 0, 0, (byte)(index * size >> 8), (byte)(index * size), 1, 80, (byte)Math.Min(255, format.Width / 8), (byte)Math.Min(255, format.Height / 8) },
                _ => Array.Empty<byte>(),
            };
            header.CopyTo(payload);
            payload.Slice(header.Length, size).Fill(format.Encoding == "PCMU" ? (byte)0xff : format.Encoding == "PCMA" ? (byte)0xd5 : (byte)(0x10 + index));
            return header.Length + size;
        }

        private static Format FormatOf(RtspMedia media)
        {
            if (string.IsNullOrWhiteSpace(media?.Codec))
            {
                return null;
            }

            // another video codec goes out under the name the unit gives it
            var name = media.Codec.Trim().ToUpperInvariant();
            var format = Array.Find(Codecs, c => Array.IndexOf(c.Names, name) >= 0).Format ?? new Format(false, 96, name, 90000, null);
            if (format.Audio)
            {
                return format;
            }

            var size = (media.Resolution ?? string.Empty).ToLowerInvariant().Split('x', '*', ',');
            var width = size.Length == 2 && int.TryParse(size[0], out var w) ? w : 0;
            var height = size.Length == 2 && int.TryParse(size[1], out var h) ? h : 0;
            return format with { Width = width, Height = height, FrameRate = media.FrameRate > 0 ? Math.Min(media.FrameRate, 120) : 30 };
        }

        private string Sdp(Format format)
        {
            var family = m_address.AddressFamily == AddressFamily.InterNetworkV6 ? "IP6" : "IP4";
            var sdp = new StringBuilder("v=0\r\no=- " + DateTime.UtcNow.Ticks / 10000 + " 1 IN " + family + " " + m_address + "\r\ns=Simulated unit stream\r\n");
            sdp.Append("c=IN " + family + (family == "IP4" ? " 0.0.0.0" : " ::") + "\r\nt=0 0\r\na=control:*\r\na=range:npt=0-\r\n");
            sdp.Append("m=" + (format.Audio ? "audio" : "video") + " 0 RTP/AVP " + format.PayloadType + "\r\n");
            sdp.Append("a=rtpmap:" + format.PayloadType + " " + format.Encoding + "/" + format.ClockRate + (format.Audio && format.PayloadType > 95 ? "/1" : string.Empty) + "\r\n");
            sdp.Append(format.Fmtp != null ? "a=fmtp:" + format.PayloadType + " " + format.Fmtp + "\r\n" : string.Empty);
            sdp.Append(format.Width > 0 && format.Height > 0
                ? "a=framesize:" + format.PayloadType + " " + format.Width + "-" + format.Height + "\r\na=x-dimensions:" + format.Width + "," + format.Height + "\r\n"
                : string.Empty);
            sdp.Append(format.Audio ? string.Empty : "a=framerate:" + format.FrameRate + "\r\n");
            return sdp.Append("a=control:trackID=0\r\n").ToString();
        }

        private static void Respond(Connection connection, string cseq, string status, string headers = null, Session session = null, string body = null)
        {
            var response = "RTSP/1.0 " + status + "\r\nCSeq: " + cseq + "\r\nServer: SimulatedUnit\r\n" +
                (session != null ? "Session: " + session.Id + ";timeout=" + SessionTimeoutSeconds + "\r\n" : string.Empty) + headers +
                (body != null ? "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n" : string.Empty) + "\r\n" + body;
            Write(connection, response);
        }

        private static void Write(Connection connection, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            connection.Write(bytes, bytes.Length);
        }

        private bool Authorized(Request request)
        {
            var authorization = request.Header("Authorization") ?? string.Empty;
            if (string.IsNullOrEmpty(m_userName))
            {
                return true;
            }

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in authorization.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase) ? authorization.Substring(7).Split(',') : Array.Empty<string>())
            {
                var kv = part.Trim().Split(new[] { '=' }, 2);
                values[kv[0].Trim()] = kv.Length > 1 ? kv[1].Trim().Trim('"') : string.Empty;
            }

            string Get(string name) => values.TryGetValue(name, out var value) ? value : string.Empty;
            var ha1 = Md5(m_userName + ":" + Realm + ":" + m_password);
            var ha2 = Md5(request.Method + ":" + Get("uri"));
            var response = Get("qop").Length > 0 ? Md5(ha1 + ":" + m_nonce + ":" + Get("nc") + ":" + Get("cnonce") + ":" + Get("qop") + ":" + ha2) : Md5(ha1 + ":" + m_nonce + ":" + ha2);
            return Get("username") == m_userName && Get("realm") == Realm && Get("nonce") == m_nonce && string.Equals(response, Get("response"), StringComparison.OrdinalIgnoreCase);
        }

        private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

        // "rtsp://host:port/a/b/trackID=0?x" → "a/b"
        private static string PathOf(string url)
        {
            var scheme = url.IndexOf("://", StringComparison.Ordinal);
            var slash = scheme < 0 ? 0 : url.IndexOf('/', scheme + 3);
            var path = slash < 0 ? string.Empty : url.Substring(slash).Split('?')[0].Trim('/');
            var track = ("/" + path).LastIndexOf("/trackID=", StringComparison.OrdinalIgnoreCase);
            return track < 0 ? path : path.Substring(0, Math.Max(0, track - 1));
        }

        // "rtsp://host:port/..." → "rtsp://host:port/"
        private string BaseOf(string url)
        {
            var scheme = url.IndexOf("://", StringComparison.Ordinal);
            var slash = scheme < 0 ? -1 : url.IndexOf('/', scheme + 3);
            return scheme < 0 ? "rtsp://" + m_address + ":" + m_port + "/" : (slash < 0 ? url : url.Substring(0, slash)) + "/";
        }

        // The next complete request received (an RTSP body is skipped), past any interleaved frame the client sends; null if none yet.
        private static Request Next(StringBuilder pending)
        {
            while (pending.Length > 0 && (pending[0] == '\r' || pending[0] == '\n'))
            {
                pending.Remove(0, 1);
            }

            if (pending.Length >= 4 && pending[0] == '$')
            {
                var frame = 4 + ((pending[2] << 8) | pending[3]);
                return pending.Length < frame ? null : Next(pending.Remove(0, frame));
            }

            var text = pending.ToString();
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end < 0)
            {
                return null;
            }

            var lines = text.Substring(0, end).Split("\r\n");
            var start = lines[0].Split(' ');
            var request = new Request { Method = start[0].ToUpperInvariant(), Url = start.Length > 1 ? start[1] : string.Empty, Version = start[^1] };
            for (var i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }

            var length = end + 4 + (request.Version.StartsWith("RTSP/", StringComparison.Ordinal) && int.TryParse(request.Header("Content-Length"), out var l) ? l : 0);
            if (text.Length < length)
            {
                return null;
            }

            pending.Remove(0, length);
            return request;
        }

        // Decodes whole base64 quanta one by one, so requests encoded one by one (each padded) may follow each other.
        private static void Decode(StringBuilder base64, StringBuilder decoded)
        {
            if (base64 == null)
            {
                return;
            }

            var text = base64.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace(" ", string.Empty).ToString();
            for (var i = 0; i + 4 <= text.Length; i += 4)
            {
                decoded.Append(Encoding.Latin1.GetString(Convert.FromBase64String(text.Substring(i, 4))));
            }

            base64.Remove(0, text.Length / 4 * 4);
        }
    }
}
