/*
 * Describes one binding entry from JSON: a type name plus a free-form dictionary of settings keyed
 * by name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Microsoft.AzurePercept.Agents.Service.ApiHost
{
    public class BindingConfig
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }
        [JsonPropertyName("config")]
        public Dictionary<string, object> Config { get; set; }
    }
}
