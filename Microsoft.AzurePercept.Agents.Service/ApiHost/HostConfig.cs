/*
 * Root of the "host" configuration section, holding agent API settings, a binding list and
 * observability exporter settings. ApiHostEntry.Configure reads the first and the last.
 */
using System.Text.Json.Serialization;
using Microsoft.AzurePercept.Agents.Common.Observability;

namespace Microsoft.AzurePercept.Agents.Service.ApiHost
{
    public class HostConfig
    {
        [JsonPropertyName("api")]
        public ApiConfig Api { get; set; }
        [JsonPropertyName("bindings")]
        public BindingConfig[] Bindings { get; set; }
        [JsonPropertyName("observability")]
        public ExporterConfig Observability {get; set;}
    }
}
