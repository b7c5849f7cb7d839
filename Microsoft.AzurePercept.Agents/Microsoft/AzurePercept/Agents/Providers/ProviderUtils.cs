/*
 * Builds a two-level lookup from agent configuration. The outer key is each manager's name and the
 * inner key is each provider entry's key, mapping to a provider that has already been constructed
 * and initialized. The Type string of a provider entry selects the concrete class. Entries with
 * any other type are skipped without an error, so their key is simply absent. A repeated manager
 * name, or a repeated provider key within one manager, makes Dictionary.Add throw an
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using Microsoft.AzurePercept.Agents.Core.Agents;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Providers;
using Microsoft.AzurePercept.Agents.Core.Managers;
using Microsoft.AzurePercept.Agents.Common.Observability;
using Microsoft.AzurePercept.Agents.Providers.Devices;
using Providers.Devices;

namespace Microsoft.AzurePercept.Agents.Providers
{
    /// <summary>
    /// A utility class for provider methods.
    /// </summary>
    public class ProviderUtils
    {
        /// <summary>
        /// Allow user to specify how to map function and provider from Manager config. 
        /// </summary>
        /// <param name="config">the Agent Config from agent start up</param>
        /// <returns>Providers for manager/function</returns>
        public static Dictionary<string, Dictionary<string, IProvider>> CreateProviders(AgentConfig config)
        {
            Dictionary<string, Dictionary<string, IProvider>> managerStore = new Dictionary<string, Dictionary<string, IProvider>>();

            foreach (var managerConfig in config.Managers)
            {
                // The manager entry is added before its providers, so a manager with no recognised
                // providers still appears with an empty inner dictionary.
                managerStore.Add(managerConfig.Name, new Dictionary<string, IProvider>());
                foreach (var providerConfig in managerConfig.Providers)
                {
                    // For example, a manager named "m" with an entry under key "cam" whose Type is
                    // "providers.cameras.onvifCamera" gives managerStore["m"]["cam"] an
                    // initialized OnvifCameraProvider.
                    switch (providerConfig.Value.Type)
                    {
                        // initiate device info provider only when it's claimed in module twin.
                        case "providers.devices.deviceInformation":
                            DeviceInformationProvider deviceInformationProvider = new DeviceInformationProvider();
                            // Init receives the entry's own Config before the provider is stored,
                            // so callers get providers that are ready to use.
                            deviceInformationProvider.Init(providerConfig.Value.Config);
                            managerStore[managerConfig.Name].Add(providerConfig.Key, deviceInformationProvider);
                            break;
                        // initiate camera providers.
                        case "providers.cameras.onvifCamera":
                            OnvifCameraProvider CameraProvider = new OnvifCameraProvider();
                            CameraProvider.Init(providerConfig.Value.Config);
                            managerStore[managerConfig.Name].Add(providerConfig.Key, CameraProvider);
                            break;
                        case "providers.telemetry.update":
                            TelemetryUpdateProvider telemetryUpdateProvider = new TelemetryUpdateProvider();
                            telemetryUpdateProvider.Init(providerConfig.Value.Config);
                            managerStore[managerConfig.Name].Add(providerConfig.Key, telemetryUpdateProvider);
                            break;
                    }
                }
            }            
            return managerStore;
        }
    }
}
