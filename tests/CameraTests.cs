/*
 * Exercises the camera routes of the running service over HTTP, checking each answer against the
 * camera devices the shared fixture created from camera.json. Each test posts a JSON body naming
 * the fixture's first camera, built by CameraBody, and compares the deserialized reply with known
 * profile, DNS, device and source-config values. CallAsync puts every route under
 * deviceManagement/sensors/camera/ and asserts 200 OK before parsing. The refused-credentials test
 * calls SendAsync directly instead, because it expects a failing status.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Camera;
using OnvifCamera;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using Xunit;

namespace Microsoft.AzurePercept.Agents.Tests
{
    /// <summary>
    /// The collection name ties this class to the single ServiceFixture that xUnit builds once and
    /// passes to the constructor.
    /// </summary>
    [Collection("service")]
    public class CameraTests
    {
        private readonly ServiceFixture service;

        public CameraTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Fails the test with the raw response text as the message when the status is not 200, so
        /// a server error shows its reason. For T of string it returns the content of a JSON string
        /// reply.
        /// </summary>
        private async Task<T> CallAsync<T>(string route, string body)
        {
            var (status, answer) = await this.service.SendAsync(HttpMethod.Post, "deviceManagement/sensors/camera/" + route, body);
            Assert.True(status == HttpStatusCode.OK, answer);
            return JsonSerializer.Deserialize<T>(answer);
        }

        [Fact]
        public async Task DiscoveryListsEveryCameraThatAnswersWithinTheDuration()
        {
            Environment.SetEnvironmentVariable(DiscoveryClient.EndpointsVariable, string.Join(",", this.service.DiscoveryPorts.Select(port => $"127.0.0.1:{port}")));
            var watch = Stopwatch.StartNew();

            var cameras = await this.CallAsync<DiscoveryResponse[]>("discovery", "{\"duration\":1500}");

            // With a requested duration of 1500 ms, the 1400 ms lower bound shows the call waits
            // close to the full duration, and 4000 ms leaves room for slow machines.
            Assert.InRange(watch.ElapsedMilliseconds, 1400, 4000);
            // Both lists are sorted before comparing, so the order in which cameras answer is not
            // checked.
            Assert.Equal(new[] { this.service.Camera.ServiceAddress, this.service.SecondCamera.ServiceAddress }.OrderBy(a => a), cameras.Select(c => c.ServiceAddress).OrderBy(a => a));
            Assert.All(cameras, camera => Assert.Equal("stand-in camera", camera.Name));
        }

        [Fact]
        public async Task MediaProfilesListsEveryProfile()
        {
            var profiles = await this.CallAsync<ProfileInfo[]>("mediaprofiles", this.service.CameraBody());

            Assert.Equal(new[] { "profile_main:1280x720", "profile_sub:640x360" }, profiles.Select(p => $"{p.Token}:{p.Width}x{p.Height}"));
            // A second device whose description holds only credentials, on fresh TCP and UDP
            // ports, disposed when the test ends. The body is rewritten to point at it, and the
            // route is expected to answer 200 with a message string rather than an error status.
            using var noProfiles = new CameraDevice(new CameraDescription { Username = "admin", Password = "camera-password" }, ServiceFixture.FreePort(SocketType.Stream, ProtocolType.Tcp), ServiceFixture.FreePort(SocketType.Dgram, ProtocolType.Udp));
            var fallback = await this.CallAsync<string>("mediaprofiles", this.service.CameraBody().Replace(this.service.Camera.ServiceAddress, noProfiles.ServiceAddress));
            Assert.Equal("Can't find the requested media profiles", fallback);
        }

        [Fact]
        public async Task DnsInfoAnswersTheDescribedSettings()
        {
            var dns = await this.CallAsync<DNSInfo>("dnsinfo", this.service.CameraBody());

            Assert.Equal(new[] { "camera.local" }, dns.SearchDomain);
            Assert.Equal(new[] { "127.0.0.53" }, dns.Servers);
        }

        [Fact]
        public async Task DeviceInfoAnswersTheDescribedDevice()
        {
            var device = await this.CallAsync<DeviceInformation>("deviceinfo", this.service.CameraBody());

            Assert.Equal(("Stand-in", "Loopback Camera", "SN-0001"), (device.Manufacturer, device.Model, device.SerialNumber));
        }

        [Fact]
        public async Task VideoSourceConfigsListsEveryConfiguration()
        {
            var configs = await this.CallAsync<SourceConfig[]>("videosourceconfigs", this.service.CameraBody());

            Assert.Equal(new[] { "source_config_1", "source_config_2" }, configs.Select(c => c.Token));
        }

        [Fact]
        public async Task VideoSourceConfigAnswersForTheTokenGiven()
        {
            // The extra text is appended right after the password property, so it must begin with
            // a comma to keep the JSON valid.
            var config = await this.CallAsync<SourceConfig>("videosourceconfig", this.service.CameraBody(extra: ",\"videosourcetoken\":\"source_config_2\""));

            Assert.Equal(("source_config_2", 640), (config.Token, config.Width));
        }

        [Fact]
        public async Task RtspStreamUriIsBuiltFromTheProfileToken()
        {
            var uri = await this.CallAsync<string>("rtspstreamuri", this.service.CameraBody(extra: ",\"mediaprofiletoken\":\"profile_sub\""));

            Assert.Equal("rtsp://127.0.0.1:554/profile_sub", uri);
        }

        [Fact]
        public async Task SnapshotIsA308x179Jpeg()
        {
            var base64 = await this.CallAsync<string>("snapshot", this.service.CameraBody(extra: ",\"mediaprofiletoken\":\"profile_main\""));

            // The reply is base64 text; Image.Load also reports the detected format, so the
            // same-instance check proves the bytes are JPEG and not just some decodable image.
            using var image = Image.Load(Convert.FromBase64String(base64), out var format);
            Assert.Equal((308, 179), (image.Width, image.Height));
            Assert.Same(JpegFormat.Instance, format);
        }

        [Fact]
        public async Task WrongCredentialsAreRefused()
        {
            // The camera's 401 is expected to come back inside a 500 reply whose text starts with
            // the route's failure message.
            var (status, body) = await this.service.SendAsync(HttpMethod.Post, "deviceManagement/sensors/camera/mediaprofiles", this.service.CameraBody(password: "wrong"));

            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.StartsWith("failed to get mediaprofiles:", body);
            Assert.Contains("401", body);
        }
    }
}
