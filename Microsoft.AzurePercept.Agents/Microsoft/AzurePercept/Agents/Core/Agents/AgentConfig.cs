using System.Text.Json.Serialization;
using Microsoft.AzurePercept.Agents.Core.Managers;

namespace Microsoft.AzurePercept.Agents.Core.Agents
{
    /// <summary>
    /// One entry of the "agents" array: the agent type and its managers.
    /// </summary>
    public class AgentConfig
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }
        [JsonPropertyName("managers")]
        public ManagerConfig[] Managers { get; set; }
    }
}
