// Stand-in for the ONVIF client library, which no registry serves: the data that the stand-in
// camera (stubs/Camera) and this client exchange as JSON.
namespace OnvifCamera
{
    public enum StreamType
    {
        RTP_Unicast
    }

    public enum TransportProtocol
    {
        RTSP
    }

    /// <summary>
    /// A device that answered a discovery probe.
    /// </summary>
    public class DiscoveryResponse
    {
        public string Name { get; set; }
        public string ServiceAddress { get; set; }
    }

    public class DeviceInformation
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string FirmwareVersion { get; set; }
        public string SerialNumber { get; set; }
        public string HardwareId { get; set; }
    }

    public class DNSInfo
    {
        public bool FromDHCP { get; set; }
        public string[] SearchDomain { get; set; }
        public string[] Servers { get; set; }
    }

    public class ProfileInfo
    {
        public string Token { get; set; }
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string VideoSourceToken { get; set; }
    }

    public class SourceConfig
    {
        public string Token { get; set; }
        public string Name { get; set; }
        public string SourceToken { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Framerate { get; set; }
    }

    /// <summary>
    /// What the client asks of the device: a command, and the token of the profile or video
    /// source that it names.
    /// </summary>
    public class DeviceRequest
    {
        public string Command { get; set; }
        public string Token { get; set; }
    }
}
