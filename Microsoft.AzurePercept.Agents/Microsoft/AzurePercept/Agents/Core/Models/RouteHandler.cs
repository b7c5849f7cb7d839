using System;

namespace Microsoft.AzurePercept.Agents.Core.Models
{
    /// <summary>
    /// Holds the function that answers an endpoint's requests.
    /// </summary>
    public class RouteHandler
    {
        private readonly Func<AgentRequest, AgentResponse> handler;

        public RouteHandler(Func<AgentRequest, AgentResponse> handler)
        {
            this.handler = handler;
        }

        public AgentResponse Handle(AgentRequest request)
        {
            return this.handler(request);
        }
    }
}
