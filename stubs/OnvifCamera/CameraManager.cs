// Stand-in for the ONVIF client library, which no registry serves. It speaks to the device
// over HTTP: each call POSTs a JSON DeviceRequest to the device service URI that the caller
// gave, with basic authentication, and reads a JSON (or JPEG) answer.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace OnvifCamera
{
    /// <summary>
    /// A connection to one device, checked when it is created.
    /// </summary>
    public class CameraManager
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Uri deviceService;
        private readonly AuthenticationHeaderValue authorization;

        private CameraManager(Uri deviceService, string username, string password)
        {
            this.deviceService = deviceService;
            this.authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
        }

        /// <summary>
        /// Connects to the device; throws when it refuses the credentials or does not answer.
        /// </summary>
        public static async Task<CameraManager> CreateCameraManager(Uri deviceService, string username, string password)
        {
            var manager = new CameraManager(deviceService, username, password);
            await manager.SendAsync("Connect", null, Timeout.Infinite);
            return manager;
        }

        public Task<DeviceInformation> GetCameraInfo()
        {
            return this.ReadAsync<DeviceInformation>("GetDeviceInformation", null);
        }

        public Task<DNSInfo> GetDNS()
        {
            return this.ReadAsync<DNSInfo>("GetDNS", null);
        }

        public MediaController CreateMediaController()
        {
            return new MediaController(this);
        }

        internal async Task<T> ReadAsync<T>(string command, string token)
        {
            return JsonSerializer.Deserialize<T>(await this.SendAsync(command, token, Timeout.Infinite), Json);
        }

        /// <summary>
        /// Sends one command; a timeout of -1 (Timeout.Infinite) sets no time limit.
        /// </summary>
        internal async Task<byte[]> SendAsync(string command, string token, int timeoutMs)
        {
            using var timeout = new CancellationTokenSource(timeoutMs);
            using var request = new HttpRequestMessage(HttpMethod.Post, this.deviceService)
            {
                Content = JsonContent.Create(new DeviceRequest { Command = command, Token = token }, options: Json)
            };
            request.Headers.Authorization = this.authorization;
            using var response = await Client.SendAsync(request, timeout.Token);
            var body = await response.Content.ReadAsByteArrayAsync(timeout.Token);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{command}: the device answered {(int)response.StatusCode} {Encoding.UTF8.GetString(body)}");
            }
            return body;
        }
    }
}
