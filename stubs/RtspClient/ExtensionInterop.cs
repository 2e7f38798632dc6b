// Stand-in for the ExtensionInterop media types: connection/compression/SDP format enums, the RTSP stream mode and the connection descriptions given to the RTSP client.
using System.Net;

namespace ExtensionInterop
{
    // Names that denote one transport share one number.
    public enum ConnectionType
    {
        UNICAST_UDP = 0,
        RTPOverUDP = 0,
        UDPTransmitter = 0,
        MULTICAST_UDP = 1,
        RTPOverUDP_Multicast = 1,
        RtpSender = 1,
        RTSP_TCP = 2,
        RTPOverRTSPOverTCP = 2,
        TcpTransmitter = 2,
        RTSP_HTTP = 3,
        RTPOverRTSPOverHTTP = 3,
        HttpTransmitter = 3,
        RTSP = 4,
        multicast_udp = 5
    }

    public enum CompressionType
    {
        VIDEO,
        H264,
        H265,
        JPEG,
        MPEG4
    }

    public enum SdpMediaFormat
    {
        RTPENCODED_H264,
        RTPENCODED_H265,
        RTPENCODED_JPEG,
        RTPENCODED_MP4V_ES,
        RTPENCODED_MP4A_LATM,
        RTPENCODED_PCMU
    }

    // Stream mode given to GenericPlusRtspClientMgr.RegisterStream; here because every caller imports ExtensionInterop.
    public enum RtspStreamMode
    {
        Strict,
        PlayOnly,
        MPEG4MSGSTREAMIDLE
    }

    public class NetworkConnection
    {
        public IPAddress TxAddr { get; set; }
        public ushort TxPort { get; set; }
        public ushort RxPort { get; set; }
        public CompressionType CompressionType { get; set; }
        public ConnectionType ConnectionType { get; set; }
    }

    public class UnitLoginConfig
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
