using System.Collections.Generic;

namespace Microsoft.AzurePercept.Agents.Core.Models
{
    /// <summary>
    /// A route that an agent offers, the methods it answers and the handler that answers them.
    /// </summary>
    public class Endpoint
    {
        public string Route { get; set; }
        public List<Method> Methods { get; set; }
        public RouteHandler Handler { get; set; }
    }
}
