// Stand-in for the RTSP client wrapper's data types: an RTP packet (parsed header + payload), the PLAY range and RTP-Info.
using System;

namespace RTSPClientWrapper.RtspClientInterop
{
    public class RtpHeader
    {
        public bool Marker { get; set; }
        public byte PayloadType { get; set; }
        public ushort SequenceNumber { get; set; }
        public uint Timestamp { get; set; }
        public uint Ssrc { get; set; }
    }

    public class RtpPacket
    {
        public RtpHeader Header { get; set; }
        public byte[] Data { get; set; }

        // RFC 3550 fixed header, CSRCs, extension and padding; a packet that is not RTP v2 keeps Header null and Data raw.
        public static RtpPacket Parse(byte[] d, int length)
        {
            var raw = new byte[length];
            Array.Copy(d, raw, length);
            if (length < 12 || (d[0] >> 6) != 2)
            {
                return new RtpPacket { Data = raw };
            }

            var offset = 12 + 4 * (d[0] & 0x0f);
            if ((d[0] & 0x10) != 0 && offset + 4 <= length)
            {
                offset += 4 + 4 * ((d[offset + 2] << 8) | d[offset + 3]);
            }

            var end = (d[0] & 0x20) != 0 ? length - d[length - 1] : length;
            if (offset > end)
            {
                return new RtpPacket { Data = raw };
            }

            var header = new RtpHeader
            {
                Marker = (d[1] & 0x80) != 0,
                PayloadType = (byte)(d[1] & 0x7f),
                SequenceNumber = (ushort)((d[2] << 8) | d[3]),
                Timestamp = ReadUInt32(d, 4),
                Ssrc = ReadUInt32(d, 8)
            };
            var payload = new byte[end - offset];
            Array.Copy(d, offset, payload, 0, payload.Length);
            return new RtpPacket { Header = header, Data = payload };
        }

        internal static uint ReadUInt32(byte[] d, int offset)
        {
            return (uint)((d[offset] << 24) | (d[offset + 1] << 16) | (d[offset + 2] << 8) | d[offset + 3]);
        }
    }

    public class RtspTimeRange
    {
        public string Start { get; set; }
        public string End { get; set; }
    }

    public class RtspRtpInfo
    {
        public string Url { get; set; }
        public uint Timestamp { get; set; }
        public ushort SequenceNumber { get; set; }
    }
}
