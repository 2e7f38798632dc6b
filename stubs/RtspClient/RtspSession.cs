// Stand-in for the RTSP client's session: one RTSP conversation (optionally tunnelled over HTTP) and the RTP/RTCP it receives interleaved.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ExtensionInterop;
using RTSPClientWrapper.RtspClientInterop;

namespace RtspClientInterop
{
    internal class RtspSession
    {
        private class Message
        {
            public int Status;
            public string Reason;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Body = string.Empty;

            public string Header(string name)
            {
                return Headers.TryGetValue(name, out var value) ? value : null;
            }
        }

        private const int RequestTimeoutMs = 10000;

        private readonly string m_host;
        private readonly int m_port;
        private readonly string m_url;
        private readonly string m_path;
        private readonly SdpMediaFormat m_format;
        private readonly NetworkConnection m_receiving;
        private readonly UnitLoginConfig m_login;
        private readonly FromRtspClientCallbacks m_callbacks;
        private readonly string m_rangeStart;
        private readonly string m_rangeEnd;
        private readonly object m_sendLock = new object();

        private TcpClient m_control;
        private TcpClient m_post;
        private Stream m_in;
        private Stream m_out;
        private Thread m_thread;
        private Timer m_keepAlive;
        private volatile bool m_stopping;
        private int m_cseq;
        private int m_teardownCseq = -1;
        private string m_session;
        private string m_aggregateUrl;
        private string m_challenge;
        private int m_rtpChannel = -1;
        private int m_rtcpChannel = -1;
        private int m_callbackFailures;

        public RtspSession(string host, int port, string url, string path, SdpMediaFormat format, NetworkConnection receiving, UnitLoginConfig login,
            FromRtspClientCallbacks callbacks, string rangeStart, string rangeEnd)
        {
            m_host = host;
            m_port = port;
            m_url = url;
            m_path = "/" + (path ?? string.Empty).TrimStart('/');
            m_format = format;
            m_receiving = receiving;
            m_login = login;
            m_callbacks = callbacks;
            m_rangeStart = rangeStart ?? string.Empty;
            m_rangeEnd = rangeEnd ?? string.Empty;
        }

        private bool Tunnelled => m_receiving.ConnectionType == ConnectionType.RTSP_HTTP;

        private bool Interleaved => m_receiving.ConnectionType == ConnectionType.RTSP_TCP || m_receiving.ConnectionType == ConnectionType.RTSP || Tunnelled;

        private bool Multicast => m_receiving.ConnectionType == ConnectionType.MULTICAST_UDP || m_receiving.ConnectionType == ConnectionType.multicast_udp;

        public void Start()
        {
            m_thread = new Thread(Run) { IsBackground = true, Name = "RTSP " + m_url };
            m_thread.Start();
        }

        public void Stop()
        {
            m_stopping = true;
            m_keepAlive?.Dispose();
            if (m_session != null && m_teardownCseq < 0)
            {
                try
                {
                    m_teardownCseq = Send("TEARDOWN", m_aggregateUrl, null);
                }
                catch (Exception)
                {
                    // the connection is already gone: nothing to tear down
                }

                Join();
            }

            Close();
            Join();
        }

        // Stop may be called from a callback, on the session's own thread.
        private void Join()
        {
            if (m_thread != null && m_thread != Thread.CurrentThread)
            {
                m_thread.Join(2000);
            }
        }

        private void Run()
        {
            try
            {
                Connect();

                var describe = Request("DESCRIBE", m_url, "Accept: application/sdp\r\n");
                if (describe == null)
                {
                    return;
                }

                var contentBase = describe.Header("Content-Base") ?? describe.Header("Content-Location") ?? m_url;
                Raise(() => m_callbacks.ReceiveSdpData?.Invoke(describe.Body));

                var mediaControl = SelectMedia(describe.Body, contentBase, out m_aggregateUrl, out var error);
                if (mediaControl == null)
                {
                    ReportError(0, error);
                    return;
                }

                var setup = Request("SETUP", mediaControl, "Transport: " + TransportHeader() + "\r\n");
                if (setup == null)
                {
                    return;
                }

                var sessionHeader = (setup.Header("Session") ?? string.Empty).Split(';');
                m_session = sessionHeader[0].Trim();
                ReadInterleavedChannels(setup.Header("Transport"));

                var range = m_rangeStart.Length > 0 || m_rangeEnd.Length > 0 ? "clock=" + m_rangeStart + "-" + m_rangeEnd : "npt=0.000-";
                var play = Request("PLAY", m_aggregateUrl, "Range: " + range + "\r\n");
                if (play == null)
                {
                    return;
                }

                var timeRange = ParseRange(play.Header("Range"));
                var rtpInfo = ParseRtpInfo(play.Header("RTP-Info"), mediaControl);
                Raise(() => m_callbacks.ReceiveRtspPlayResponseMsg?.Invoke(timeRange, rtpInfo));
                if (m_rangeStart.Length > 0 || m_rangeEnd.Length > 0)
                {
                    Raise(() => m_callbacks.RtspPlaybackStreamStarted?.Invoke());
                }

                var timeoutSeconds = 60;
                foreach (var part in sessionHeader)
                {
                    var kv = part.Trim().Split('=');
                    if (kv.Length == 2 && kv[0].Trim().Equals("timeout", StringComparison.OrdinalIgnoreCase) && int.TryParse(kv[1], out var t) && t > 0)
                    {
                        timeoutSeconds = t;
                    }
                }

                var period = TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds / 2));
                m_keepAlive = new Timer(_ => KeepAlive(), null, period, period);
                m_control.ReceiveTimeout = 0;

                while (true)
                {
                    var message = ReadMessage();
                    if (message == null)
                    {
                        if (!m_stopping)
                        {
                            ReportError(0, "The unit closed the RTSP connection");
                        }

                        return;
                    }

                    if (m_teardownCseq >= 0 && message.Header("CSeq") == m_teardownCseq.ToString())
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!m_stopping)
                {
                    ReportError(0, "RTSP session with " + m_url + " failed: " + ex.GetBaseException().Message);
                }
            }
            finally
            {
                if (!m_stopping)
                {
                    m_keepAlive?.Dispose();
                    if (m_session != null)
                    {
                        try
                        {
                            Send("TEARDOWN", m_aggregateUrl, null);
                        }
                        catch (Exception)
                        {
                            // connection already closed
                        }
                    }
                }

                Close();
            }
        }

        private string TransportHeader()
        {
            var rx = m_receiving.RxPort;
            if (Interleaved)
            {
                return "RTP/AVP/TCP;unicast;interleaved=0-1";
            }

            if (Multicast)
            {
                return "RTP/AVP;multicast;destination=" + m_receiving.TxAddr + ";port=" + rx + "-" + (rx + 1);
            }

            return "RTP/AVP;unicast;client_port=" + rx + "-" + (rx + 1);
        }

        private void ReadInterleavedChannels(string transport)
        {
            if (!Interleaved)
            {
                return;
            }

            m_rtpChannel = 0;
            m_rtcpChannel = 1;
            foreach (var part in (transport ?? string.Empty).Split(';'))
            {
                var kv = part.Trim().Split('=');
                if (kv.Length == 2 && kv[0].Equals("interleaved", StringComparison.OrdinalIgnoreCase))
                {
                    var channels = kv[1].Split('-');
                    int.TryParse(channels[0], out m_rtpChannel);
                    m_rtcpChannel = channels.Length > 1 && int.TryParse(channels[1], out var c) ? c : m_rtpChannel + 1;
                }
            }
        }

        // The media section whose encoding (rtpmap or static payload type) is the registered format; the first one for an unknown format.
        private string SelectMedia(string sdp, string contentBase, out string aggregateUrl, out string error)
        {
            var names = EncodingNames(m_format);
            string sessionControl = null;
            string mediaControl = null;
            var inMedia = false;
            var matches = false;
            var found = false;
            error = null;
            foreach (var rawLine in sdp.Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("m=", StringComparison.Ordinal))
                {
                    if (found)
                    {
                        break;
                    }

                    inMedia = true;
                    mediaControl = null;
                    matches = names == null;
                    var fields = line.Substring(2).Split(' ');
                    for (var i = 3; i < fields.Length && !matches; i++)
                    {
                        // static payload types need no rtpmap
                        var staticName = fields[i] == "0" ? "PCMU" : fields[i] == "8" ? "PCMA" : fields[i] == "26" ? "JPEG" : null;
                        matches = staticName != null && Array.IndexOf(names, staticName) >= 0;
                    }
                }
                else if (line.StartsWith("a=control:", StringComparison.OrdinalIgnoreCase))
                {
                    if (inMedia)
                    {
                        mediaControl = line.Substring(10).Trim();
                    }
                    else
                    {
                        sessionControl = line.Substring(10).Trim();
                    }
                }
                else if (inMedia && line.StartsWith("a=rtpmap:", StringComparison.OrdinalIgnoreCase) && names != null)
                {
                    var parts = line.Substring(9).Split(new[] { ' ' }, 2);
                    var encoding = parts.Length > 1 ? parts[1].Split('/')[0].Trim() : string.Empty;
                    matches |= Array.Exists(names, n => n.Equals(encoding, StringComparison.OrdinalIgnoreCase));
                }

                found = inMedia && matches;
            }

            aggregateUrl = sessionControl == null || sessionControl == "*" ? contentBase : Resolve(contentBase, sessionControl);
            if (!found)
            {
                error = "The SDP has no media of format " + m_format;
                return null;
            }

            return mediaControl == null || mediaControl == "*" ? contentBase : Resolve(contentBase, mediaControl);
        }

        private static string[] EncodingNames(SdpMediaFormat format)
        {
            switch (format)
            {
                case SdpMediaFormat.RTPENCODED_H264:
                    return new[] { "H264" };
                case SdpMediaFormat.RTPENCODED_H265:
                    return new[] { "H265" };
                case SdpMediaFormat.RTPENCODED_JPEG:
                    return new[] { "JPEG" };
                case SdpMediaFormat.RTPENCODED_MP4V_ES:
                    return new[] { "MP4V-ES" };
                case SdpMediaFormat.RTPENCODED_MP4A_LATM:
                    return new[] { "MP4A-LATM", "MPEG4-GENERIC" };
                case SdpMediaFormat.RTPENCODED_PCMU:
                    return new[] { "PCMU", "PCMA" };
                default:
                    return null;
            }
        }

        private static string Resolve(string baseUrl, string control)
        {
            if (control.Contains("://"))
            {
                return control;
            }

            return baseUrl.TrimEnd('/') + "/" + control.TrimStart('/');
        }

        private static RtspTimeRange ParseRange(string range)
        {
            if (string.IsNullOrEmpty(range))
            {
                return null;
            }

            var value = range.Split(';')[0];
            var eq = value.IndexOf('=');
            var bounds = (eq >= 0 ? value.Substring(eq + 1) : value).Split(new[] { '-' }, 2);
            return new RtspTimeRange { Start = bounds[0].Trim(), End = bounds.Length > 1 ? bounds[1].Trim() : string.Empty };
        }

        // RTP-Info of the set-up media (the first entry when none names it); null when the response has none.
        private static RtspRtpInfo ParseRtpInfo(string header, string mediaUrl)
        {
            if (string.IsNullOrEmpty(header))
            {
                return null;
            }

            RtspRtpInfo first = null;
            foreach (var entry in header.Split(','))
            {
                var info = new RtspRtpInfo();
                foreach (var part in entry.Split(';'))
                {
                    var kv = part.Trim().Split(new[] { '=' }, 2);
                    if (kv.Length != 2)
                    {
                        continue;
                    }

                    switch (kv[0].Trim().ToLowerInvariant())
                    {
                        case "url":
                            info.Url = kv[1].Trim();
                            break;
                        case "seq":
                            info.SequenceNumber = ushort.Parse(kv[1].Trim());
                            break;
                        case "rtptime":
                            info.Timestamp = uint.Parse(kv[1].Trim());
                            break;
                    }
                }

                if (info.Url != null && mediaUrl.EndsWith(info.Url.Contains("://") ? info.Url : "/" + info.Url.TrimStart('/'), StringComparison.Ordinal))
                {
                    return info;
                }

                first ??= info;
            }

            return first;
        }

        private void Connect()
        {
            m_control = Open();
            if (!Tunnelled)
            {
                m_in = new BufferedStream(m_control.GetStream());
                m_out = m_control.GetStream();
                return;
            }

            // RTSP over HTTP: responses and data come on a GET, requests go base64-encoded in a POST, both tied by a session cookie.
            var cookie = Guid.NewGuid().ToString("N");
            m_in = new BufferedStream(m_control.GetStream());
            var get = "GET " + m_path + " HTTP/1.0\r\nx-sessioncookie: " + cookie + "\r\nAccept: application/x-rtsp-tunnelled\r\nPragma: no-cache\r\nCache-Control: no-cache\r\n";
            WriteAscii(m_control.GetStream(), get + Authorization("GET", m_path) + "\r\n");
            var response = ReadMessage();
            if (response != null && response.Status == 401 && m_challenge == null && Challenge(response))
            {
                m_control.Close();
                m_control = Open();
                m_in = new BufferedStream(m_control.GetStream());
                WriteAscii(m_control.GetStream(), get + Authorization("GET", m_path) + "\r\n");
                response = ReadMessage();
            }

            if (response == null || response.Status != 200)
            {
                throw new IOException("HTTP tunnel GET " + m_path + " answered " + (response == null ? "nothing" : response.Status + " " + response.Reason));
            }

            m_post = Open();
            m_out = m_post.GetStream();
            WriteAscii(m_out, "POST " + m_path + " HTTP/1.0\r\nx-sessioncookie: " + cookie + "\r\nContent-Type: application/x-rtsp-tunnelled\r\nPragma: no-cache\r\n" +
                "Cache-Control: no-cache\r\nContent-Length: 32767\r\nExpires: Sun, 9 Jan 1972 00:00:00 GMT\r\n" + Authorization("POST", m_path) + "\r\n");
        }

        // Connects on the session's own thread (a non-blocking connect polled up to the timeout), not through the host's thread pool.
        private TcpClient Open()
        {
            var address = IPAddress.TryParse(m_host, out var ip) ? ip : Dns.GetHostAddresses(m_host)[0];
            var client = new TcpClient(address.AddressFamily);
            try
            {
                client.Client.Blocking = false;
                try
                {
                    client.Client.Connect(address, m_port);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.WouldBlock || ex.SocketErrorCode == SocketError.InProgress)
                {
                    // connecting
                }

                if (!client.Client.Poll(RequestTimeoutMs * 1000, SelectMode.SelectWrite))
                {
                    throw new IOException("Could not connect to " + m_host + ":" + m_port);
                }

                var error = (SocketError)(int)client.Client.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error);
                if (error != SocketError.Success)
                {
                    throw new SocketException((int)error);
                }

                client.Client.Blocking = true;
            }
            catch (Exception)
            {
                client.Dispose();
                throw;
            }

            client.ReceiveTimeout = RequestTimeoutMs;
            client.NoDelay = true;
            return client;
        }

        private void Close()
        {
            lock (m_sendLock)
            {
                m_post?.Close();
                m_control?.Close();
            }
        }

        private void KeepAlive()
        {
            try
            {
                if (!m_stopping)
                {
                    Send("GET_PARAMETER", m_aggregateUrl, null);
                }
            }
            catch (Exception)
            {
                // the read loop reports a closed connection
            }
        }

        // Sends a request and waits for its response; an error status goes to the error channels and gives null.
        private Message Request(string method, string url, string headers)
        {
            var cseq = Send(method, url, headers);
            var response = WaitResponse(cseq);
            if (response.Status == 401 && m_challenge == null && Challenge(response))
            {
                cseq = Send(method, url, headers);
                response = WaitResponse(cseq);
            }

            if (response.Status != 200)
            {
                ReportError(response.Status, method + " " + url + " answered " + response.Status + " " + response.Reason);
                return null;
            }

            return response;
        }

        private Message WaitResponse(int cseq)
        {
            while (true)
            {
                var message = ReadMessage();
                if (message == null)
                {
                    throw new IOException("Connection closed while waiting for the response " + cseq);
                }

                if (message.Status > 0 && message.Header("CSeq") == cseq.ToString())
                {
                    return message;
                }
            }
        }

        private int Send(string method, string url, string headers)
        {
            lock (m_sendLock)
            {
                if (m_stopping && method != "TEARDOWN")
                {
                    throw new IOException("The stream is stopped");
                }

                var cseq = ++m_cseq;
                var request = new StringBuilder();
                request.Append(method).Append(' ').Append(url).Append(" RTSP/1.0\r\n");
                request.Append("CSeq: ").Append(cseq).Append("\r\n");
                request.Append("User-Agent: DriversTests RTSP client\r\n");
                if (m_session != null)
                {
                    request.Append("Session: ").Append(m_session).Append("\r\n");
                }

                request.Append(Authorization(method, url)).Append(headers).Append("\r\n");
                if (Tunnelled)
                {
                    WriteAscii(m_out, Convert.ToBase64String(Encoding.UTF8.GetBytes(request.ToString())));
                }
                else
                {
                    WriteAscii(m_out, request.ToString());
                }

                return cseq;
            }
        }

        private static void WriteAscii(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private bool Challenge(Message response)
        {
            m_challenge = response.Header("WWW-Authenticate");
            return m_challenge != null && !string.IsNullOrEmpty(m_login.Username);
        }

        private string Authorization(string method, string uri)
        {
            if (m_challenge == null || string.IsNullOrEmpty(m_login.Username))
            {
                return string.Empty;
            }

            if (m_challenge.StartsWith("Basic", StringComparison.OrdinalIgnoreCase))
            {
                return "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(m_login.Username + ":" + m_login.Password)) + "\r\n";
            }

            var realm = ChallengeValue("realm");
            var nonce = ChallengeValue("nonce");
            var ha1 = Md5(m_login.Username + ":" + realm + ":" + m_login.Password);
            var ha2 = Md5(method + ":" + uri);
            var header = "Authorization: Digest username=\"" + m_login.Username + "\", realm=\"" + realm + "\", nonce=\"" + nonce + "\", uri=\"" + uri + "\"";
            var qop = ChallengeValue("qop");
            if (qop != null && qop.Contains("auth"))
            {
                var cnonce = Guid.NewGuid().ToString("N").Substring(0, 16);
                header += ", qop=auth, nc=00000001, cnonce=\"" + cnonce + "\", response=\"" + Md5(ha1 + ":" + nonce + ":00000001:" + cnonce + ":auth:" + ha2) + "\"";
            }
            else
            {
                header += ", response=\"" + Md5(ha1 + ":" + nonce + ":" + ha2) + "\"";
            }

            var opaque = ChallengeValue("opaque");
            return header + (opaque != null ? ", opaque=\"" + opaque + "\"" : string.Empty) + "\r\n";
        }

        private string ChallengeValue(string name)
        {
            var start = m_challenge.IndexOf(name + "=", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return null;
            }

            start += name.Length + 1;
            if (m_challenge[start] == '"')
            {
                return m_challenge.Substring(start + 1, m_challenge.IndexOf('"', start + 1) - start - 1);
            }

            var end = m_challenge.IndexOf(',', start);
            return (end < 0 ? m_challenge.Substring(start) : m_challenge.Substring(start, end - start)).Trim();
        }

        private static string Md5(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        // Next RTSP/HTTP message; interleaved frames met on the way are dispatched. Null when the connection is closed.
        private Message ReadMessage()
        {
            while (true)
            {
                var first = m_in.ReadByte();
                if (first < 0)
                {
                    return null;
                }

                if (first == '$')
                {
                    var channel = ReadByteOrThrow();
                    var length = (ReadByteOrThrow() << 8) | ReadByteOrThrow();
                    var data = new byte[length];
                    m_in.ReadExactly(data, 0, length);
                    Dispatch(channel, data);
                    continue;
                }

                if (first == '\r' || first == '\n')
                {
                    continue;
                }

                var message = new Message();
                var startLine = ((char)first + ReadLine()).Split(new[] { ' ' }, 3);
                var isHttp = startLine[0].StartsWith("HTTP/", StringComparison.Ordinal);
                if (isHttp || startLine[0].StartsWith("RTSP/", StringComparison.Ordinal))
                {
                    int.TryParse(startLine.Length > 1 ? startLine[1] : string.Empty, out message.Status);
                    message.Reason = startLine.Length > 2 ? startLine[2] : string.Empty;
                }

                for (var line = ReadLine(); line.Length > 0; line = ReadLine())
                {
                    var colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        message.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                }

                // An HTTP answer opens the tunnel: what follows it is the RTSP stream, not a body.
                if (!isHttp && int.TryParse(message.Header("Content-Length"), out var contentLength) && contentLength > 0)
                {
                    var body = new byte[contentLength];
                    m_in.ReadExactly(body, 0, contentLength);
                    message.Body = Encoding.UTF8.GetString(body);
                }

                return message;
            }
        }

        private int ReadByteOrThrow()
        {
            var b = m_in.ReadByte();
            if (b < 0)
            {
                throw new EndOfStreamException();
            }

            return b;
        }

        private string ReadLine()
        {
            var line = new StringBuilder();
            for (var b = ReadByteOrThrow(); b != '\n'; b = ReadByteOrThrow())
            {
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }

            return line.ToString();
        }

        private void Dispatch(int channel, byte[] data)
        {
            if (channel == m_rtpChannel)
            {
                var packet = RtpPacket.Parse(data, data.Length);
                Raise(() => m_callbacks.ReceiveRTPData?.Invoke(packet));
            }
            else if (channel == m_rtcpChannel)
            {
                // RTCP compound packet: sender reports and BYE go to their callbacks.
                for (var offset = 0; offset + 4 <= data.Length;)
                {
                    var type = data[offset + 1];
                    var length = (((data[offset + 2] << 8) | data[offset + 3]) + 1) * 4;
                    if (type == 200 && offset + 20 <= data.Length)
                    {
                        var ssrc = RtpPacket.ReadUInt32(data, offset + 4);
                        var ntp = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                            .AddSeconds(RtpPacket.ReadUInt32(data, offset + 8) + RtpPacket.ReadUInt32(data, offset + 12) / 4294967296.0);
                        var rtpTime = RtpPacket.ReadUInt32(data, offset + 16);
                        Raise(() => m_callbacks.ReceiveRtcpSenderReportMsg?.Invoke(ssrc, ntp, rtpTime));
                    }
                    else if (type == 203)
                    {
                        Raise(() => m_callbacks.ReceiveRtcpByeMsg?.Invoke());
                    }

                    offset += length;
                }
            }
        }

        private void ReportError(int status, string message)
        {
            if (status != 0)
            {
                Raise(() => m_callbacks.RtspErrorChannel?.Invoke(status));
            }

            Raise(() => m_callbacks.RtspErrorChannelStr?.Invoke(message));
        }

        // A failing callback must not end the session thread; the first failure is reported on the error channel.
        private void Raise(Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception ex)
            {
                if (Interlocked.Increment(ref m_callbackFailures) == 1)
                {
                    try
                    {
                        m_callbacks.RtspErrorChannelStr?.Invoke("RTSP client callback failed: " + ex.Message);
                    }
                    catch (Exception)
                    {
                        // the error channel itself failed: nothing left to tell
                    }
                }
            }
        }
    }
}
