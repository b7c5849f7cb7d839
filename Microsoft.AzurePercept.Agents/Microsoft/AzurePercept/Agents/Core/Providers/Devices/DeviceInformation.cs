using System.Text.Json.Serialization;

namespace Microsoft.AzurePercept.Agents.Core.Providers.Devices
{
    /// <summary>
    /// The host device as the native library describes it, with the agent's version.
    /// </summary>
    public class DeviceInformation
    {
        [JsonPropertyName("agentVersion")]
        public string AgentVersion { get; set; }
        [JsonPropertyName("hostName")]
        public string HostName { get; set; }
        [JsonPropertyName("osName")]
        public string OsName { get; set; }
        [JsonPropertyName("osVersion")]
        public string OsVersion { get; set; }
        [JsonPropertyName("kernelVersion")]
        public string KernelVersion { get; set; }
        [JsonPropertyName("architecture")]
        public string Architecture { get; set; }
    }
}
