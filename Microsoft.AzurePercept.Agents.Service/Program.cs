/*
 * Starts the ASP.NET Core host with Startup as its configuration. It serves the host over a Unix
 * domain socket in the temp directory rather than a TCP port.
 */
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;

namespace Microsoft.AzurePercept.Agents.Service
{
    public class Program
    {
        /// <summary>
        /// The path sits under the system temp directory, so its location depends on the platform
        /// and its temp-directory environment settings.
        /// </summary>
        public static readonly string UnixSocketPath = Path.Combine(Path.GetTempPath(), "AzurePerceptAgent.socket");

        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                    webBuilder.ConfigureKestrel(options =>
                    {
                        // Binding a Unix socket fails if its file already exists, so a socket file
                        // left by an earlier run is removed before listening.
                        if (File.Exists(UnixSocketPath))
                        {
                            File.Delete(UnixSocketPath);
                        }

                        options.ListenUnixSocket(UnixSocketPath);
                        options.ConfigureEndpointDefaults(listenOptions =>
                        {
                        });
                    });
                });
    }
}
