// Stand-in camera device, not a real camera: see Program.cs.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using OnvifCamera;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Camera
{
    /// <summary>
    /// What the description file holds.
    /// </summary>
    public class CameraDescription
    {
        public string Name { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public DeviceInformation DeviceInformation { get; set; }
        public DNSInfo Dns { get; set; }
        public ProfileInfo[] Profiles { get; set; }
        public SourceConfig[] VideoSourceConfigurations { get; set; }
    }

    /// <summary>
    /// Serves one camera until it is disposed.
    /// </summary>
    public class CameraDevice : IDisposable
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly CameraDescription description;
        private readonly HttpListener listener = new HttpListener();
        private readonly UdpClient discovery;
        private readonly string authorization;

        public CameraDevice(CameraDescription description, int httpPort, int discoveryPort)
        {
            this.description = description;
            this.authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{description.Username}:{description.Password}"));
            this.ServiceAddress = $"http://127.0.0.1:{httpPort}/onvif/device_service";
            this.listener.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
            this.listener.Start();
            this.discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, discoveryPort));
            Task.Run(this.ServeAsync);
            Task.Run(this.AnswerProbesAsync);
        }

        public string ServiceAddress { get; }

        public static CameraDescription ReadDescription(string json)
        {
            return JsonSerializer.Deserialize<CameraDescription>(json, Json);
        }

        public void Dispose()
        {
            this.listener.Close();
            this.discovery.Dispose();
        }

        private async Task AnswerProbesAsync()
        {
            var answer = JsonSerializer.SerializeToUtf8Bytes(new DiscoveryResponse { Name = this.description.Name, ServiceAddress = this.ServiceAddress }, Json);
            try
            {
                while (true)
                {
                    var probe = await this.discovery.ReceiveAsync();
                    // A real ONVIF camera answers WS-Discovery SOAP probes sent by multicast. This
                    // stub answers only an exact DiscoveryClient.Probe string sent by unicast to
                    // its own loopback port.
                    if (Encoding.UTF8.GetString(probe.Buffer) == DiscoveryClient.Probe)
                    {
                        await this.discovery.SendAsync(answer, answer.Length, probe.RemoteEndPoint);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private async Task ServeAsync()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await this.listener.GetContextAsync();
                }
                catch (Exception) when (!this.listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => this.Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var (status, contentType, body) = this.Respond(context.Request);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }

        private (int Status, string ContentType, byte[] Body) Respond(HttpListenerRequest request)
        {
            // Only an exact HTTP Basic header is accepted here. ONVIF devices usually authenticate
            // with a WS-Security UsernameToken or HTTP Digest.
            if (request.Headers["Authorization"] != this.authorization)
            {
                return Error(401, "wrong user name or password");
            }

            DeviceRequest deviceRequest;
            using (var reader = new StreamReader(request.InputStream))
            {
                deviceRequest = JsonSerializer.Deserialize<DeviceRequest>(reader.ReadToEnd(), Json);
            }
            var profile = this.description.Profiles?.FirstOrDefault(p => p.Token == deviceRequest.Token);
            var sourceConfig = this.description.VideoSourceConfigurations?.FirstOrDefault(c => c.Token == deviceRequest.Token);
            switch (deviceRequest.Command)
            {
                case "Connect":
                    return Reply(this.description.Name);
                case "GetDeviceInformation":
                    return Reply(this.description.DeviceInformation);
                case "GetDNS":
                    return Reply(this.description.Dns);
                case "GetProfiles":
                    return Reply(this.description.Profiles);
                case "GetVideoSourceConfigurations":
                    return Reply(this.description.VideoSourceConfigurations);
                case "GetVideoSourceConfiguration":
                    return sourceConfig == null ? UnknownToken(deviceRequest) : Reply(sourceConfig);
                case "GetStreamUri":
                    // Port 554 is fixed, whatever the camera description says.
                    return profile == null ? UnknownToken(deviceRequest) : Reply($"rtsp://{request.LocalEndPoint.Address}:554/{profile.Token}");
                case "GetSnapshot":
                    return profile == null ? UnknownToken(deviceRequest) : (200, "image/jpeg", Draw(profile));
                default:
                    return Error(400, $"unknown command '{deviceRequest.Command}'");
            }
        }

        /// <summary>
        /// A colour gradient at the profile's resolution, as JPEG.
        /// </summary>
        private static byte[] Draw(ProfileInfo profile)
        {
            using var image = new Image<Rgb24>(profile.Width, profile.Height);
            for (var y = 0; y < profile.Height; y++)
            {
                for (var x = 0; x < profile.Width; x++)
                {
                    image[x, y] = new Rgb24((byte)(255 * x / profile.Width), (byte)(255 * y / profile.Height), 128);
                }
            }
            using var jpeg = new MemoryStream();
            image.SaveAsJpeg(jpeg);
            return jpeg.ToArray();
        }

        private static (int, string, byte[]) Reply(object body)
        {
            return (200, "application/json", JsonSerializer.SerializeToUtf8Bytes(body, Json));
        }

        private static (int, string, byte[]) UnknownToken(DeviceRequest request)
        {
            return Error(404, $"{request.Command}: unknown token '{request.Token}'");
        }

        private static (int, string, byte[]) Error(int status, string message)
        {
            return (status, "text/plain", Encoding.UTF8.GetBytes(message));
        }
    }
}
