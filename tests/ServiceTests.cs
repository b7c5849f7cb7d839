/*
 * Checks the service's OpenAPI document and the mapping from errors to HTTP replies on the shared
 * host. A separate class starts its own host with an unknown agent type and expects the start
 * itself to throw. The API test compares each path's single method and, for four camera routes,
 * the request-body properties in document order.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Core.Models;
using Microsoft.AzurePercept.Agents.Common;
using Microsoft.AzurePercept.Agents.Core.Models;
using Xunit;

namespace Microsoft.AzurePercept.Agents.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task ApiDocumentListsEveryRouteWithItsMethodAndBody()
        {
            var (status, body) = await this.service.SendAsync(HttpMethod.Get, "swagger/v1/swagger.json");

            Assert.Equal(HttpStatusCode.OK, status);
            var paths = JsonDocument.Parse(body).RootElement.GetProperty("paths");
            var camera = "/deviceManagement/sensors/camera/";
            var expected = new[] { "discovery", "mediaprofiles", "dnsinfo", "deviceinfo", "videosourceconfigs", "videosourceconfig", "snapshot", "rtspstreamuri" }
                .Select(route => (camera + route, "post"))
                .Append(("/deviceManagement/telemetry/config", "put"))
                .Append(("/deviceManagement/deviceinfo", "get"));
            // Single throws unless each path has exactly one method. The ten path and method pairs
            // are sorted by path on both sides, so only their set is compared, not their order.
            Assert.Equal(expected.OrderBy(path => path.Item1), paths.EnumerateObject().Select(path => (path.Name, path.Value.EnumerateObject().Single().Name)).OrderBy(path => path.Item1));
            // Walks post, requestBody, content, application/json, schema and properties, turning
            // each property into "name:type", e.g. "duration:integer".
            string[] Properties(string route) => paths.GetProperty(camera + route).GetProperty("post").GetProperty("requestBody").GetProperty("content")
                .GetProperty("application/json").GetProperty("schema").GetProperty("properties").EnumerateObject().Select(property => $"{property.Name}:{property.Value.GetProperty("type").GetString()}").ToArray();
            Assert.Equal(new[] { "duration:integer" }, Properties("discovery"));
            Assert.Equal(new[] { "uri:string", "username:string", "password:string" }, Properties("dnsinfo"));
            Assert.Equal(new[] { "videosourcetoken:string", "uri:string", "username:string", "password:string" }, Properties("videosourceconfig"));
            Assert.Equal(new[] { "mediaprofiletoken:string", "uri:string", "username:string", "password:string" }, Properties("snapshot"));
        }

        [Fact]
        public async Task ErrorsReachTheCallerAsTheirStateAndMessage()
        {
            // Sent with no body, which must give 400 with "empty request body".
            var emptyBody = await this.service.SendAsync(HttpMethod.Post, "deviceManagement/sensors/camera/snapshot");
            var unknownToken = await this.service.SendAsync(HttpMethod.Post, "deviceManagement/sensors/camera/rtspstreamuri", this.service.CameraBody(extra: ",\"mediaprofiletoken\":\"no_such_profile\""));
            var notJson = await this.service.SendAsync(HttpMethod.Post, "deviceManagement/sensors/camera/dnsinfo", "{");

            Assert.Equal((HttpStatusCode.BadRequest, "empty request body"), emptyBody);
            // The expected status is the numeric value of State.UnknownError, so the service's
            // state is sent back as the HTTP status code.
            Assert.Equal((HttpStatusCode)State.UnknownError, unknownToken.Status);
            Assert.StartsWith("failed to get RTSP Uri information:", unknownToken.Body);
            // The expected text comes from System.Text.Json's own exception for the same input, so
            // the test holds whatever that library's wording is.
            var jsonError = Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<RequestPayload>("{"));
            Assert.Equal((HttpStatusCode.BadRequest, jsonError.Message), notJson);
        }
    }

    /// <summary>
    /// Outside the "service" collection, so it builds its own host and does not touch the shared
    /// fixture.
    /// </summary>
    public class UnknownAgentTypeTests
    {
        [Fact]
        public void AnUnknownAgentTypeStopsTheStart()
        {
            // Configures agent 0 with an unrecognized type through command-line configuration;
            // building or starting the host must throw AgentException carrying
            // VendorTypeNotRecognized.
            var error = Assert.Throws<AgentException>(() => ServiceFixture.StartService("--host:api:agents:0:type=agents.unknown"));

            Assert.Equal(State.VendorTypeNotRecognized, error.State);
            Assert.Equal("vendor type 'agents.unknown' is not recognized", error.Message);
        }
    }
}
