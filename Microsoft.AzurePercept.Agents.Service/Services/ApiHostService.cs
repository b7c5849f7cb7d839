/*
 * Holds one ApiHostEntry, configured from the "host" configuration section when the service is
 * constructed, and passes endpoint queries through to it.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Service.ApiHost;
using Microsoft.Extensions.Configuration;

namespace Microsoft.AzurePercept.Agents.Service.Services
{
    public class ApiHostService
    {
        public IConfiguration Configuration { get; }
        public IWebHostEnvironment WebHostEnvironment { get; }
        private ApiHostEntry apiHost;

        public ApiHostService(IWebHostEnvironment webHostEnvironment, IConfiguration configuration)
        {
            this.WebHostEnvironment = webHostEnvironment;
            this.Configuration = configuration;
            // If the "host" section is missing, Get returns null and Configure then fails. An
            // unknown agent type also throws here, so either problem makes construction of the
            // service fail.
            var hostConfig = configuration.GetSection("host").Get<HostConfig>();
            this.apiHost = new ApiHostEntry();
            this.apiHost.Configure(hostConfig);
        }

        public IEnumerable<Endpoint> GetEndpoints()
        {
            return this.apiHost.GetEndpoints();
        }
    }
}
