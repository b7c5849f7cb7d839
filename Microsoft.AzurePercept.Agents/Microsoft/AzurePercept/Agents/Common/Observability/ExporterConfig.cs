using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace Microsoft.AzurePercept.Agents.Common.Observability
{
    /// <summary>
    /// The "observability" settings: the log level, and the settings file that the observer
    /// checks for updates.
    /// </summary>
    public class ExporterConfig
    {
        [JsonPropertyName("logLevel")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public LogLevel LogLevel { get; set; } = LogLevel.Information;
        [JsonPropertyName("configFile")]
        public string ConfigFile { get; set; }
    }
}
