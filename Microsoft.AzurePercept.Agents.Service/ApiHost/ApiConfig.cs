/*
 * Holds the list of agent configurations read from the "agents" JSON key.
 */
using System.Text.Json.Serialization;
using Microsoft.AzurePercept.Agents.Core.Agents;

namespace Microsoft.AzurePercept.Agents.Service.ApiHost
{
    public class ApiConfig
    {
        [JsonPropertyName("agents")]
        public AgentConfig[] Agents { get; set; }
    }
}
