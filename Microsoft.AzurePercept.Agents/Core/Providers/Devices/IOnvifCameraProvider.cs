using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Providers;

namespace Core.Providers.Devices
{
    /// <summary>
    /// Answers the camera endpoints from an ONVIF camera.
    /// </summary>
    public interface IOnvifCameraProvider : IProvider
    {
        /// <summary>
        /// Each handler backs one POST route that DeviceManagementAgent registers; a handler added
        /// or renamed here also needs its route added there.
        /// </summary>
        AgentResponse OnDiscoverCameras(AgentRequest agentRequest);
        AgentResponse OnGetMediaProfiles(AgentRequest request);
        AgentResponse OnGetDNS(AgentRequest request);
        AgentResponse OnGetDeviceInfo(AgentRequest request);
        AgentResponse OnGetVideoSourceConfigs(AgentRequest request);
        AgentResponse OnGetVideoSourceConfig(AgentRequest request);
        AgentResponse OnGetSnapShot(AgentRequest request);
        AgentResponse OnGetRTSPStreamUri(AgentRequest request);
    }
}
