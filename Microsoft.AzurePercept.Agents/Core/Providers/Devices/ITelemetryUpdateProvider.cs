using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Providers;

namespace Core.Providers.Devices
{
    /// <summary>
    /// Puts changed telemetry settings in force.
    /// </summary>
    public interface ITelemetryUpdateProvider : IProvider
    {
        AgentResponse OnUpdateConfig(AgentRequest agentRequest);
    }
}
