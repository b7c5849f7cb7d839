using System.Collections.Generic;
using System.Text.Json.Serialization;
using Microsoft.AzurePercept.Agents.Core.Providers;

namespace Microsoft.AzurePercept.Agents.Core.Managers
{
    /// <summary>
    /// One manager of an agent: its name and its providers, keyed by a name of their own.
    /// </summary>
    public class ManagerConfig
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("providers")]
        public Dictionary<string, ProviderEntry> Providers { get; set; }
    }

    /// <summary>
    /// A provider of a manager: its type and its config.
    /// </summary>
    public class ProviderEntry
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }
        [JsonPropertyName("config")]
        public ProviderConfig Config { get; set; }
    }
}
