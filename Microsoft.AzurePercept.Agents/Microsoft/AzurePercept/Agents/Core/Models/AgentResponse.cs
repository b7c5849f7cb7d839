using Microsoft.AzurePercept.Agents.Common;

namespace Microsoft.AzurePercept.Agents.Core.Models
{
    /// <summary>
    /// The answer of an agent endpoint: its state, which is sent as the status code, and its body.
    /// </summary>
    public class AgentResponse
    {
        public State State { get; set; }
        public string ContentType { get; set; }
        public byte[] Body { get; set; }
    }
}
