/*
 * Builds the running agents from host configuration and collects the HTTP endpoints they expose.
 * Configure must run first: it initialises the shared observer with the observability settings. It
 * then creates one agent per configured entry, builds that entry's own providers, and initialises
 * and stores the agent. GetEndpoints then joins every stored agent's endpoints into one list.
 * Calling GetEndpoints before Configure fails, because Agents is still null.
 */
using Microsoft.AzurePercept.Agents.Common;
using Microsoft.AzurePercept.Agents.Core.Agents;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Providers;
using Microsoft.AzurePercept.Agents.Providers;
using Microsoft.AzurePercept.Agents.Service.Bindings;
using Microsoft.AzurePercept.Agents.Common.Observability;

using System.Collections.Generic;

namespace Microsoft.AzurePercept.Agents.Service.ApiHost
{
    public class ApiHostEntry
    {
        private List<IAgent> Agents { get; set; }
        private List<IBinding> Bindings { get; set; }
        private Observer ObserverObj {get; set;}
        
        public void Configure(HostConfig config)
        {
            this.Agents = new List<IAgent>();
            this.Bindings = new List<IBinding>();
            this.ObserverObj = Observer.GetInstance();
            this.ObserverObj.Init(config.Observability);

            foreach (AgentConfig agent in config.Api.Agents)
            {
                IAgent agentObject = null;

                // Only the type "agents.deviceManagement" is recognised. Any other type leaves
                // agentObject null, so Configure throws. One unknown entry stops the loop, and
                // agents added before it stay in the list.
                switch (agent.Type)
                {
                    case "agents.deviceManagement":
                        agentObject = new DeviceManagementAgent();
                        break;
                }

                if(agentObject != null)
                {
                    Dictionary<string, Dictionary<string, IProvider>> providers = ProviderUtils.CreateProviders(agent);                                
                    agentObject.Init(agent, providers, ObserverObj);
                    this.Agents.Add(agentObject);                    
                }
                else
                {
                    throw new AgentException(State.VendorTypeNotRecognized, $"vendor type '{agent.Type}' is not recognized");
                }
            }
        }

        public IEnumerable<Endpoint> GetEndpoints()
        {
            var entities = new List<Endpoint>();
            foreach (var agent in Agents)
            {
                entities.AddRange(agent.GetEndpoints());
            }
            return entities;
        }
    }
}
