namespace Microsoft.AzurePercept.Agents.Core.Models
{
    /// <summary>
    /// An HTTP method of an endpoint, in capitals, with the description that the API document shows.
    /// </summary>
    public class Method
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
