// Stand-in for the ONVIF media service data types (OnvifServicesLatest): stream setup, stream URI and the profile's multicast settings.
namespace OnvifServicesLatest
{
    public enum StreamType
    {
        RTPUnicast,
        RTPMulticast
    }

    public enum TransportProtocol
    {
        UDP,
        TCP,
        RTSP,
        HTTP
    }

    public class Transport
    {
        public TransportProtocol Protocol { get; set; }
    }

    public class StreamSetup
    {
        public StreamType Stream { get; set; }
        public Transport Transport { get; set; }
    }

    public class MediaUri
    {
        public string Uri { get; set; }
    }

    // ONVIF's tt:IPAddress; named apart from System.Net.IPAddress, which the same callers import.
    public class OnvifIPAddress
    {
        public string IPv4Address { get; set; }
    }

    public class MulticastConfiguration
    {
        public OnvifIPAddress Address { get; set; }
        public int Port { get; set; }
    }

    public class VideoEncoderConfiguration
    {
        public MulticastConfiguration Multicast { get; set; }
    }

    public class Profile
    {
        public VideoEncoderConfiguration VideoEncoderConfiguration { get; set; }
    }
}
