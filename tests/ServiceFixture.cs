/*
 * Starts the service host once for every test class in the "service" collection and gives tests an
 * HttpClient that reaches it over a Unix domain socket. The constructor first writes a temporary
 * observability settings file. It then creates two CameraDevice instances from camera.json, each
 * on its own free TCP port and free UDP discovery port, and only then starts the host pointed at
 * that file. Dispose stops the host before disposing the cameras and deleting the file. Parallel
 * test runs are switched off for the whole assembly, because tests change this file, environment
 * variables and shared host state.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Camera;
using Program = Microsoft.AzurePercept.Agents.Service.Program;
using Microsoft.AzurePercept.Agents.Service;
using Microsoft.Extensions.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Microsoft.AzurePercept.Agents.Tests
{
    /// <summary>
    /// The service as Program starts it, on its Unix socket, with its observability settings
    /// file in a temporary place, and two stand-in cameras.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// The Guid in the name gives each run its own file in the temp directory.
        /// </summary>
        public readonly string SettingsFile = Path.Combine(Path.GetTempPath(), $"observability-{Guid.NewGuid():N}.json");
        public readonly CameraDevice Camera;
        public readonly CameraDevice SecondCamera;
        /// <summary>
        /// Field initializers run before the constructor body, so these ports are ready when the
        /// cameras are created.
        /// </summary>
        public readonly int[] DiscoveryPorts = { FreePort(SocketType.Dgram, ProtocolType.Udp), FreePort(SocketType.Dgram, ProtocolType.Udp) };
        public readonly HttpClient Client = CreateClient();
        private readonly IHost host;

        public ServiceFixture()
        {
            // Written before the host starts, so the host begins with Information in force.
            this.WriteSettings("Information");
            var description = CameraDevice.ReadDescription(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "camera.json")));
            this.Camera = new CameraDevice(description, FreePort(SocketType.Stream, ProtocolType.Tcp), this.DiscoveryPorts[0]);
            this.SecondCamera = new CameraDevice(description, FreePort(SocketType.Stream, ProtocolType.Tcp), this.DiscoveryPorts[1]);
            // The command-line argument sets the configuration key host:observability:configFile
            // to this run's file.
            this.host = StartService($"--host:observability:configFile={this.SettingsFile}");
        }

        public static IHost StartService(params string[] args)
        {
            // The content root is the test output directory, the same place camera.json is read
            // from.
            var host = Program.CreateHostBuilder(args).UseContentRoot(AppContext.BaseDirectory).Build();
            host.Start();
            return host;
        }

        public void WriteSettings(string logLevel)
        {
            // Doubled braces yield literal ones, so WriteSettings("Error") writes
            // {"logLevel":"Error","configFile":"<this file>"}; the level is inserted unescaped and
            // must not contain quotes.
            File.WriteAllText(this.SettingsFile, $"{{\"logLevel\":\"{logLevel}\",\"configFile\":\"{this.SettingsFile}\"}}");
        }

        /// <summary>
        /// A camera request body that names the first stand-in, with the given password and
        /// extra properties.
        /// </summary>
        public string CameraBody(string password = "camera-password", string extra = "")
        {
            // With extra ",\"mediaprofiletoken\":\"profile_sub\"" this yields
            // {"uri":"…","username":"admin","password":"camera-password","mediaprofiletoken":"profile_sub"}.
            return $"{{\"uri\":\"{this.Camera.ServiceAddress}\",\"username\":\"admin\",\"password\":\"{password}\"{extra}}}";
        }

        /// <summary>
        /// Returns the status and body text for every status without throwing on failure. A null
        /// body sends no content at all, which is how the empty-body error is reached.
        /// </summary>
        public async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpMethod method, string route, string body = null)
        {
            using var request = new HttpRequestMessage(method, route);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            using var response = await this.Client.SendAsync(request);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        public void Dispose()
        {
            // The host is stopped first so no request reaches a camera while it is being disposed.
            this.host.StopAsync().GetAwaiter().GetResult();
            this.host.Dispose();
            this.Camera.Dispose();
            this.SecondCamera.Dispose();
            File.Delete(this.SettingsFile);
        }

        private static HttpClient CreateClient()
        {
            var handler = new SocketsHttpHandler
            {
                ConnectCallback = async (context, cancellationToken) =>
                {
                    // Every connection ignores the requested host and port and opens the service's
                    // Unix socket; passing true makes the stream own the socket, so disposing it
                    // closes the socket.
                    var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                    await socket.ConnectAsync(new UnixDomainSocketEndPoint(Program.UnixSocketPath), cancellationToken);
                    return new NetworkStream(socket, true);
                }
            };
            // The localhost base address only lets relative routes resolve and fills the Host
            // header.
            return new HttpClient(handler) { BaseAddress = new Uri("http://localhost/") };
        }

        internal static int FreePort(SocketType socketType, ProtocolType protocolType)
        {
            using var socket = new Socket(AddressFamily.InterNetwork, socketType, protocolType);
            // Binding to port 0 makes the OS choose a free loopback port. The socket closes on
            // return, so the port is free but not reserved.
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }
    }

    /// <summary>
    /// Empty marker class that defines the "service" collection; through ICollectionFixture xUnit
    /// creates one ServiceFixture for all its classes and disposes it after the last test.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
