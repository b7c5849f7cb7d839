/*
 * Tests the device-information route and the telemetry-config update of the shared service host.
 * The telemetry tests change the settings file the host was started with, then send a PUT with no
 * body and read the message the service returns. The expected messages depend on which log level
 * is in force before each call.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AzurePercept.Agents.Core.Providers.Devices;
using Xunit;

namespace Microsoft.AzurePercept.Agents.Tests
{
    [Collection("service")]
    public class DeviceTests
    {
        private readonly ServiceFixture service;

        public DeviceTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task DeviceInfoDescribesThisMachine()
        {
            var (status, body) = await this.service.SendAsync(HttpMethod.Get, "deviceManagement/deviceinfo");

            Assert.Equal(HttpStatusCode.OK, status);
            var device = JsonSerializer.Deserialize<DeviceInformation>(body);
            // The agent version is expected to be the fixed text "0.0.1", and the host name the
            // machine name.
            Assert.Equal((Environment.MachineName, "0.0.1"), (device.HostName, device.AgentVersion));
        }

        [Fact]
        public async Task TelemetryConfigUpdatePutsAChangedLogLevelInForce()
        {
            // The file now says Error while Information is in force. The first PUT reports the
            // change; the second finds the file matching the level in force and reports no change.
            this.service.WriteSettings("Error");

            var changed = await this.service.SendAsync(HttpMethod.Put, "deviceManagement/telemetry/config");
            var unchanged = await this.service.SendAsync(HttpMethod.Put, "deviceManagement/telemetry/config");

            Assert.Equal((HttpStatusCode.OK, "\"logLevel changed from Information to Error\""), changed);
            Assert.Equal((HttpStatusCode.OK, "\"no change: logLevel is Error\""), unchanged);
        }

        [Fact]
        public async Task TelemetryConfigUpdateFailsWhenTheFileIsMissing()
        {
            // Without the file the update answers 500. The finally block rewrites it with
            // Information so later tests on the shared host find a file again.
            System.IO.File.Delete(this.service.SettingsFile);
            try
            {
                var (status, body) = await this.service.SendAsync(HttpMethod.Put, "deviceManagement/telemetry/config");

                Assert.Equal(HttpStatusCode.InternalServerError, status);
                Assert.StartsWith("failed to update telemetry config", body);
            }
            finally
            {
                this.service.WriteSettings("Information");
            }
        }
    }
}
