// Stand-in for the RTSP client manager: a small real RTSP client (DESCRIBE, SETUP, PLAY, TEARDOWN) running one session per registered stream.
using System;
using System.Collections.Generic;
using ExtensionInterop;

namespace RtspClientInterop
{
    public class GenericPlusRtspClientMgr : IDisposable
    {
        private class Registration
        {
            public string Address;
            public ushort Port;
            public SdpMediaFormat MediaFormat;
            public string ContentBase;
            public FromRtspClientCallbacks Callbacks;
            public RtspSession Session;
        }

        private readonly object m_lock = new object();
        private readonly Dictionary<Guid, Registration> m_streams = new Dictionary<Guid, Registration>();
        private UnitLoginConfig m_login;
        private bool m_started;

        public void Start(NetworkConnection unitConnection, UnitLoginConfig login)
        {
            if (unitConnection?.TxAddr == null)
            {
                throw new ArgumentException("The unit connection has no address", nameof(unitConnection));
            }

            lock (m_lock)
            {
                m_login = login ?? new UnitLoginConfig();
                m_started = true;
            }
        }

        public void RegisterStream(Guid streamGuid, string address, ushort port, SdpMediaFormat mediaFormat, string contentBase, FromRtspClientCallbacks callbacks, RtspStreamMode mode)
        {
            lock (m_lock)
            {
                if (!m_started)
                {
                    throw new InvalidOperationException("The RTSP client manager is not started");
                }

                StopSession(streamGuid);
                m_streams[streamGuid] = new Registration
                {
                    Address = address,
                    Port = port,
                    MediaFormat = mediaFormat,
                    ContentBase = contentBase ?? string.Empty,
                    Callbacks = callbacks
                };
            }
        }

        public void StartStream(Guid streamGuid, NetworkConnection receivingConnection)
        {
            StartStream(streamGuid, receivingConnection, string.Empty, string.Empty);
        }

        // rangeStart/rangeEnd: playback range (Range: clock=start-end); both empty asks for the live stream.
        public void StartStream(Guid streamGuid, NetworkConnection receivingConnection, string rangeStart, string rangeEnd)
        {
            lock (m_lock)
            {
                if (!m_streams.TryGetValue(streamGuid, out var stream))
                {
                    throw new InvalidOperationException("Stream " + streamGuid + " is not registered");
                }

                stream.Session?.Stop();
                var url = "rtsp://" + stream.Address + ":" + stream.Port + "/" + stream.ContentBase.TrimStart('/');
                stream.Session = new RtspSession(stream.Address, stream.Port, url, stream.ContentBase, stream.MediaFormat, receivingConnection,
                    m_login, stream.Callbacks, rangeStart, rangeEnd);
                stream.Session.Start();
            }
        }

        public void StopStream(Guid streamGuid)
        {
            lock (m_lock)
            {
                StopSession(streamGuid);
            }
        }

        public void Stop()
        {
            lock (m_lock)
            {
                foreach (var guid in m_streams.Keys)
                {
                    StopSession(guid);
                }

                m_started = false;
            }
        }

        public void Dispose()
        {
            Stop();
            lock (m_lock)
            {
                m_streams.Clear();
            }
        }

        private void StopSession(Guid streamGuid)
        {
            if (m_streams.TryGetValue(streamGuid, out var stream) && stream.Session != null)
            {
                stream.Session.Stop();
                stream.Session = null;
            }
        }
    }
}
