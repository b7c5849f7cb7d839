namespace Microsoft.AzurePercept.Agents.Core.Models
{
    /// <summary>
    /// A call to an agent endpoint: its HTTP method and the request body.
    /// </summary>
    public class AgentRequest
    {
        public string Method { get; set; }
        public byte[] Body { get; set; }
    }
}
