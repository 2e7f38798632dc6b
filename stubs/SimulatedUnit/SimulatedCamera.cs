// Stand-in for the device under test (an IP camera): its state, a TCP control listener, reboot, network moves, firmware installs and the media lookup of its RTSP server.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SimulatedUnit
{
    /// <summary>
    /// An entity reached through RTSP (video stream, audio input or output), addressed by its URI path.
    /// </summary>
    public class MediaEndpoint
    {
        public MediaEndpoint(int number, string name, string path, string codec, string connectionTypes)
        {
            Number = number;
            Name = name;
            Path = path;
            Codec = codec;
            ConnectionTypes = connectionTypes.Split(',');
        }

        public Guid Guid { get; } = Guid.NewGuid();
        public int Number { get; }
        public string Name { get; }
        public string Path { get; }                 // URI path without leading '/', e.g. "video/1/1"
        public string Codec { get; set; }           // video codec, or the current audio data format
        public string[] ConnectionTypes { get; set; } // unicast_udp, multicast_udp, rtsp_tcp, rtsp_http
        public string MulticastAddress { get; set; } = string.Empty;
        public int MulticastPort { get; set; }
    }

    public class VideoStream : MediaEndpoint
    {
        public VideoStream(int number, string path, string codec, string resolutions, int maxBitRate, string connectionTypes)
            : base(number, "Stream " + (number + 1), path, codec, connectionTypes)
        {
            Resolutions = resolutions.Split(',');
            Resolution = Resolutions[Resolutions.Length - 1];
            FrameRate = FrameRates[FrameRates.Length - 1];
            MaxBitRate = maxBitRate;
            BitRate = maxBitRate / 2;
            GopSupported = codec != "MJPEG";
            GopFrames = GopSupported ? 2 * FrameRate : 1;
        }

        public string[] Resolutions { get; }
        public string Resolution { get; set; }
        public int[] FrameRates { get; } = { 2, 4, 10, 15, 30 };
        public int FrameRate { get; set; }
        public int MinBitRate { get; } = 64;        // kbit/s
        public int MaxBitRate { get; }
        public int BitRate { get; set; }
        public bool GopSupported { get; set; }
        public int GopFrames { get; set; }          // frames from one key frame to the next
    }

    public class AudioInput : MediaEndpoint
    {
        public AudioInput(int number, string path, string dataFormats, string samplingRates, string bitRates, string connectionTypes)
            : base(number, "Audio input " + (number + 1), path, dataFormats.Split(',')[0], connectionTypes)
        {
            DataFormats = dataFormats.Split(',');
            SamplingRates = samplingRates.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            BitRates = bitRates.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            SamplingRate = SamplingRates.Length > 0 ? SamplingRates[SamplingRates.Length / 2] : 8000;
            BitRate = BitRates.Length > 0 ? BitRates[BitRates.Length / 2] : 64000;
        }

        public string[] DataFormats { get; set; }
        public int[] SamplingRates { get; set; }    // empty: not settable
        public int SamplingRate { get; set; }
        public int[] BitRates { get; }              // empty: not settable
        public int BitRate { get; set; }
    }

    public class VideoEncoder
    {
        public VideoEncoder(int number, string imaging, string commands)
        {
            Number = number;
            Name = "Video encoder " + (number + 1);
            Imaging = imaging.Split(',', StringSplitOptions.RemoveEmptyEntries).ToDictionary(setting => setting, _ => 50);
            Commands = commands.Split(';', StringSplitOptions.RemoveEmptyEntries);
        }

        public Guid Guid { get; } = Guid.NewGuid();
        public int Number { get; }
        public string Name { get; }
        public Dictionary<string, int> Imaging { get; }   // supported settings (Brightness, Saturation, Contrast): 0..100
        public string[] Commands { get; }                 // auxiliary commands (IRLamp, Wiper): each toggles its device
        public Dictionary<string, bool> CommandStates { get; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public List<VideoStream> Streams { get; } = new List<VideoStream>();
    }

    /// <summary>
    /// The simulated IP camera. Its control service listens on Address:ControlPort, one line per request: LOGIN user
    /// password, PING, REBOOT, UPLOAD base64, INSTALL, QUIT. Hold <see cref="SyncRoot"/> to read or change its state.
    /// </summary>
    public sealed class SimulatedCamera : IDisposable
    {
        public const string DefaultModel = "SimCam-2000";

        private readonly object m_sync = new object();
        private readonly List<TcpClient> m_sessions = new List<TcpClient>();
        private readonly Stopwatch m_uptime = new Stopwatch();
        private TcpListener m_listener;
        private RtspServer m_rtsp;
        private DiscoveryResponder m_discovery;
        private Timer m_rebootTimer;
        private bool m_running;

        public SimulatedCamera(string address, int controlPort, int rtspPort, string userName, string password, string dhcpAddress,
            int rebootDurationMs, string model = DefaultModel, string firmwareVersion = "1.0.0")
        {
            Address = CheckLoopback(address);
            DhcpAddress = CheckLoopback(dhcpAddress);
            ControlPort = controlPort;
            RtspPort = rtspPort;
            UserName = userName;
            Password = password;
            RebootDurationMs = rebootDurationMs;
            Model = model;
            FirmwareVersion = firmwareVersion;
            SubnetMask = "255.255.255.0";
            var gateway = IPAddress.Parse(Address).GetAddressBytes();
            gateway[3] = 1;
            Gateway = new IPAddress(gateway).ToString();

            const string all = "unicast_udp,multicast_udp,rtsp_tcp,rtsp_http";
            var first = new VideoEncoder(0, "Brightness,Saturation,Contrast", "IRLamp;Wiper");
            first.Streams.Add(new VideoStream(0, "video/1/1", "H264", "320x240,640x480,1280x720", 8192, all));
            first.Streams.Add(new VideoStream(1, "video/1/2", "MJPEG", "320x240,640x480", 4096, all));
            var second = new VideoEncoder(1, "Brightness,Saturation", string.Empty);
            second.Streams.Add(new VideoStream(0, "video/2/1", "H264", "320x240,640x480,1280x720", 8192, "unicast_udp,rtsp_tcp"));
            VideoEncoders = new[] { first, second };
            AudioInputs = new[]
            {
                new AudioInput(0, "audio/in/1", "G711,AAC", "8000,16000,32000,48000", "32000,64000,128000", all),
                new AudioInput(1, "audio/in/2", "AAC,G711", "16000,48000", "64000,128000", "unicast_udp,rtsp_tcp")
            };
            AudioOutputs = new[] { new MediaEndpoint(0, "Audio output 1", "audio/out/1", "G711", all) };
            PtzMotors = new[] { new PtzMotor(0) };
        }

        // Raised, outside the lock, when the unit moved to another address (network settings, DHCP).
        public event EventHandler AddressChanged;

        // Raised, outside the lock, when the unit comes online or goes offline (Start, Stop, reboot).
        public event EventHandler OnlineChanged;

        public object SyncRoot => m_sync;
        public Guid Guid { get; } = Guid.NewGuid();       // the unit entity and its WS-Discovery UUID
        public string Model { get; }
        public string FirmwareVersion { get; private set; }
        public bool FirmwareUpgradeSupported { get; set; } = true;   // published as FirmwareUpgradeSupport
        public string Address { get; private set; }
        public string SubnetMask { get; private set; }
        public string Gateway { get; private set; }
        public bool DhcpEnabled { get; private set; }
        public string DhcpAddress { get; }
        public int ControlPort { get; }
        public int RtspPort { get; }
        public string UserName { get; }
        public string Password { get; }
        public int RebootDurationMs { get; }
        public bool IsOnline { get; private set; }        // running and not rebooting: the listeners are up
        public TimeSpan Uptime => m_uptime.Elapsed;
        public IReadOnlyList<VideoEncoder> VideoEncoders { get; }
        public IReadOnlyList<AudioInput> AudioInputs { get; }
        public IReadOnlyList<MediaEndpoint> AudioOutputs { get; }
        public IReadOnlyList<PtzMotor> PtzMotors { get; set; }

        public IEnumerable<MediaEndpoint> MediaEndpoints =>
            VideoEncoders.SelectMany(e => e.Streams).Cast<MediaEndpoint>().Concat(AudioInputs).Concat(AudioOutputs);

        public void Start()
        {
            lock (m_sync)
            {
                if (m_running)
                {
                    return;
                }

                m_running = true;
                GoOnline();
                m_discovery = new DiscoveryResponder(this);
                m_discovery.Start();
            }

            OnlineChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            lock (m_sync)
            {
                if (!m_running)
                {
                    return;
                }

                m_running = false;
                m_rebootTimer?.Dispose();
                m_discovery.Dispose();
                GoOffline();
            }

            OnlineChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Applies checked network settings; with DHCP on the unit takes its DHCP address. A move drops the control
        /// sessions and reopens the listeners at the new address. Returns whether the unit moved.
        /// </summary>
        public bool ApplyNetwork(string address, string subnetMask, string gateway, bool dhcp)
        {
            bool moved;
            lock (m_sync)
            {
                var target = CheckLoopback(dhcp ? DhcpAddress : address);
                moved = target != Address;
                SubnetMask = subnetMask;
                Gateway = gateway;
                DhcpEnabled = dhcp;
                var online = IsOnline;
                if (moved && online)
                {
                    GoOffline();
                }

                Address = target;
                if (moved && online)
                {
                    GoOnline();
                }
            }

            if (moved)
            {
                AddressChanged?.Invoke(this, EventArgs.Empty);
            }

            return moved;
        }

        /// <summary>
        /// Restarts the unit: offline (listeners closed, motors halted) for RebootDurationMs, then online again.
        /// </summary>
        public int Reboot()
        {
            lock (m_sync)
            {
                if (!IsOnline)
                {
                    throw new InvalidOperationException("the unit is not online");
                }

                GoOffline();
                foreach (var motor in PtzMotors)
                {
                    motor.Halt();
                }

                m_rebootTimer = new Timer(_ => EndReboot(), null, RebootDurationMs, Timeout.Infinite);
            }

            OnlineChanged?.Invoke(this, EventArgs.Empty);
            return RebootDurationMs;
        }

        /// <summary>
        /// What the RTSP server serves at a URI path ("video/1/1", a query is ignored), or null for no entity.
        /// </summary>
        public RtspMedia FindMedia(string path)
        {
            lock (m_sync)
            {
                var endpoint = MediaEndpoints.FirstOrDefault(e => e.Path == (path ?? string.Empty).Split('?')[0].Trim('/'));
                var stream = endpoint as VideoStream;
                return endpoint == null ? null : new RtspMedia
                {
                    Codec = endpoint.Codec,
                    Resolution = stream?.Resolution,
                    FrameRate = stream?.FrameRate ?? 0,
                    MulticastAddress = endpoint.MulticastAddress,
                    MulticastPort = endpoint.MulticastPort
                };
            }
        }

        private static string CheckLoopback(string address)
        {
            return IPAddress.TryParse(address, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork && IPAddress.IsLoopback(ip) ? ip.ToString()
                : throw new ArgumentException($"{address} is not a loopback IPv4 address: the simulated unit lives on this machine only");
        }

        private void EndReboot()
        {
            lock (m_sync)
            {
                if (!m_running || IsOnline)
                {
                    return;
                }

                GoOnline();
            }

            OnlineChanged?.Invoke(this, EventArgs.Empty);
        }

        private void GoOnline()
        {
            var listener = new TcpListener(IPAddress.Parse(Address), ControlPort);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            m_listener = listener;
            m_rtsp = new RtspServer(IPAddress.Parse(Address), RtspPort, FindMedia, UserName, Password);
            m_rtsp.Start();
            m_uptime.Restart();
            IsOnline = true;
            new Thread(() => Accept(listener)) { IsBackground = true, Name = "SimulatedCamera control " + Address }.Start();
        }

        private void GoOffline()
        {
            IsOnline = false;
            m_uptime.Reset();
            m_listener?.Stop();
            m_listener = null;
            m_rtsp?.Stop();
            m_rtsp = null;
            m_sessions.ForEach(session => session.Close());
            m_sessions.Clear();
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    lock (m_sync)
                    {
                        if (m_listener != listener)
                        {
                            client.Close();
                            return;
                        }

                        m_sessions.Add(client);
                    }

                    new Thread(() => Serve(client)) { IsBackground = true, Name = "SimulatedCamera session" }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // listener stopped
            }
        }

        private void Serve(TcpClient client)
        {
            var upload = new MemoryStream();
            var loggedIn = false;
            try
            {
                using (client)
                {
                    var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var words = line.Trim().Split(' ', 3);
                        var verb = words[0].ToUpperInvariant();
                        loggedIn = verb == "LOGIN" ? words.Length == 3 && words[1] == UserName && words[2] == Password : loggedIn;
                        var argument = words.Length > 1 ? words[1] : string.Empty;
                        writer.WriteLine(loggedIn || verb == "LOGIN" || verb == "QUIT" ? Answer(verb, argument, loggedIn, upload) : "DENIED login first");
                        if (verb == "QUIT" || (verb == "REBOOT" && loggedIn))
                        {
                            if (verb == "REBOOT")
                            {
                                Reboot();
                            }

                            return;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // session closed (logout, reboot, network move or stop)
            }
            finally
            {
                lock (m_sync)
                {
                    m_sessions.Remove(client);
                }
            }
        }

        private string Answer(string verb, string argument, bool loggedIn, MemoryStream upload)
        {
            var chunk = new byte[argument.Length];
            return verb switch
            {
                "LOGIN" => loggedIn ? $"OK {Guid} {Model} {FirmwareVersion}" : "DENIED wrong user name or password",
                "QUIT" => "BYE",
                "REBOOT" => $"OK {RebootDurationMs}",
                "PING" => $"OK {(long)Uptime.TotalMilliseconds}",
                "UPLOAD" when Convert.TryFromBase64String(argument, chunk, out var length) => Upload(upload, chunk, length),
                "UPLOAD" => "ERROR upload data is not base64",
                "INSTALL" => Install(upload),
                _ => "ERROR unknown request " + verb
            };
        }

        private static string Upload(MemoryStream upload, byte[] chunk, int length)
        {
            upload.Write(chunk, 0, length);
            return $"OK {upload.Length}";
        }

        // A firmware image: its first line is "model=<model>", a later line "version=<version>".
        private string Install(MemoryStream upload)
        {
            var image = Encoding.UTF8.GetString(upload.ToArray()).Split('\n').Select(l => l.Trim()).ToArray();
            upload.SetLength(0);
            var model = image[0].StartsWith("model=", StringComparison.Ordinal) ? image[0].Substring(6) : "(none)";
            var version = image.FirstOrDefault(l => l.StartsWith("version=", StringComparison.Ordinal))?.Substring(8);
            if (model != Model || string.IsNullOrEmpty(version))
            {
                return model == Model ? "UNSUPPORTED the image names no version" : $"UNSUPPORTED image for model {model}, this unit is a {Model}";
            }

            lock (m_sync)
            {
                FirmwareVersion = version;
            }

            return "OK " + version;
        }
    }
}
