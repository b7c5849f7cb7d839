using System.Collections.Generic;
using Microsoft.AzurePercept.Agents.Common.Observability;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Providers;

namespace Microsoft.AzurePercept.Agents.Core.Agents
{
    /// <summary>
    /// An agent takes the providers built for its managers and offers endpoints that call them.
    /// </summary>
    public interface IAgent
    {
        void Init(AgentConfig config, Dictionary<string, Dictionary<string, IProvider>> providers, Observer observer);
        IEnumerable<Endpoint> GetEndpoints();
    }
}
