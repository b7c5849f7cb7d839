using System;
using System.Collections.Generic;
using System.Linq;
using Core.Providers.Devices;
using Microsoft.AzurePercept.Agents.Common;
using Microsoft.AzurePercept.Agents.Common.Observability;
using Microsoft.AzurePercept.Agents.Core.Helpers;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Providers;
using Microsoft.AzurePercept.Agents.Core.Providers.Devices;

namespace Microsoft.AzurePercept.Agents.Core.Agents
{
    /// <summary>
    /// The "agents.deviceManagement" agent: offers one endpoint for each job of its providers.
    /// </summary>
    public class DeviceManagementAgent : IAgent
    {
        private const string CameraRoute = "deviceManagement/sensors/camera/";
        /// <summary>
        /// Only the inner values are used. The outer and inner keys never affect which routes are
        /// offered.
        /// </summary>
        private Dictionary<string, Dictionary<string, IProvider>> providers;

        public void Init(AgentConfig config, Dictionary<string, Dictionary<string, IProvider>> providers, Observer observer)
        {
            // Init keeps the dictionary it is given, not a copy. GetEndpoints reads it on every
            // call, so calling it before Init throws a NullReferenceException.
            this.providers = providers;
        }

        public IEnumerable<Endpoint> GetEndpoints()
        {
            var endpoints = new List<Endpoint>();
            // Every provider adds its own routes. Two providers of the same kind therefore give
            // duplicate routes.
            foreach (var provider in this.providers.Values.SelectMany(managerProviders => managerProviders.Values))
            {
                // Only the first matching case runs. A provider that implements more than one of
                // these interfaces gets only the routes of the first one, and camera comes before
                // telemetry and device information.
                switch (provider)
                {
                    // ServiceTests expects exactly these eight route suffixes, all as POST.
                    case IOnvifCameraProvider camera:
                        endpoints.Add(CreateEndpoint(CameraRoute + "discovery", "POST", "Discovers the ONVIF cameras that answer within the duration.", camera.OnDiscoverCameras));
                        endpoints.Add(CreateEndpoint(CameraRoute + "mediaprofiles", "POST", "Lists the camera's media profiles.", camera.OnGetMediaProfiles));
                        endpoints.Add(CreateEndpoint(CameraRoute + "dnsinfo", "POST", "Gets the camera's DNS settings.", camera.OnGetDNS));
                        endpoints.Add(CreateEndpoint(CameraRoute + "deviceinfo", "POST", "Gets the camera's device information.", camera.OnGetDeviceInfo));
                        endpoints.Add(CreateEndpoint(CameraRoute + "videosourceconfigs", "POST", "Lists the camera's video source configurations.", camera.OnGetVideoSourceConfigs));
                        endpoints.Add(CreateEndpoint(CameraRoute + "videosourceconfig", "POST", "Gets one video source configuration of the camera.", camera.OnGetVideoSourceConfig));
                        endpoints.Add(CreateEndpoint(CameraRoute + "snapshot", "POST", "Takes a snapshot of a media profile, as a base64 JPEG.", camera.OnGetSnapShot));
                        endpoints.Add(CreateEndpoint(CameraRoute + "rtspstreamuri", "POST", "Gets the RTSP stream URI of a media profile.", camera.OnGetRTSPStreamUri));
                        break;
                    case ITelemetryUpdateProvider telemetry:
                        endpoints.Add(CreateEndpoint("deviceManagement/telemetry/config", "PUT", "Puts changed telemetry settings in force.", telemetry.OnUpdateConfig));
                        break;
                    case IDeviceInformationProvider deviceInformation:
                        endpoints.Add(CreateEndpoint("deviceManagement/deviceinfo", "GET", "Gets the host device information.",
                            request => RequestHelper.CreateAgentResponse(State.Ok, deviceInformation.GetDeviceInformation())));
                        break;
                }
            }
            return endpoints;
        }

        private static Endpoint CreateEndpoint(string route, string method, string description, Func<AgentRequest, AgentResponse> handler)
        {
            // Each endpoint carries exactly one method.
            return new Endpoint
            {
                Route = route,
                Methods = new List<Method> { new Method { Name = method, Description = description } },
                Handler = new RouteHandler(handler)
            };
        }
    }
}
