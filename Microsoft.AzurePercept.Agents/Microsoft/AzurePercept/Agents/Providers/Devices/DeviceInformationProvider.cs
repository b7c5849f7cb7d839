/*
 * Reads device information by calling a native function that writes a text result into a 4096-byte
 * unmanaged buffer, then parses that text as JSON into a DeviceInformation and stamps the agent
 * version onto it. Init keeps no state, so GetDeviceInformation can be called right after
 * construction.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.AzurePercept.Agents.Common.Observability;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Providers;
using Microsoft.AzurePercept.Agents.Core.Providers.Devices;


namespace Microsoft.AzurePercept.Agents.Providers.Devices
{
    public class DeviceInformationProvider : IDeviceInformationProvider
    {
        private const string NativeDllName = "libdeviceinfo.so";
        private const string AgentVersion = "0.0.1";
        private const int MaxInfoSize = 4096;

        [DllImport(NativeDllName, EntryPoint = "GetDeviceInfo", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = false)]
        private static extern int GetDeviceInfoFromSharedLibrary(IntPtr buffer, int size);

        /// <summary>
        /// initialize device information provider
        /// </summary>
        /// <param name="config">no specific config is required.</param>
        public void Init(ProviderConfig config) { }

        /// <summary>
        /// get device information from hostOS.
        /// </summary>
        /// <returns>device information of current device.</returns>
        public DeviceInformation GetDeviceInformation() {
            IntPtr buffer = Marshal.AllocHGlobal(MaxInfoSize);
            try
            {
                // The buffer size is passed along so the native side knows the bound of the memory
                // it may write.
                int hr = GetDeviceInfoFromSharedLibrary(buffer, MaxInfoSize);
                // Only a return of 0 leads to parsing; any other value falls through to the empty
                // DeviceInformation at the end of the method.
                if(hr == 0)
                {
                    // Reads from the start of the buffer up to the first null terminator.
                    string jsonString = Marshal.PtrToStringAuto(buffer);
                    JsonSerializerOptions options = new JsonSerializerOptions{
                        IgnoreNullValues = false
                    };
                    DeviceInformation deviceInfo = JsonSerializer.Deserialize<DeviceInformation>(jsonString, options);
                    deviceInfo.AgentVersion = AgentVersion;
                    return deviceInfo;   
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message ?? "");
                // The rethrow keeps the original exception for the caller after it has been
                // written to the console.
                throw;
            }
            finally
            {
                // Runs on every path, including the success return and the rethrow, because memory
                // from AllocHGlobal is not reclaimed by the garbage collector.
                Marshal.FreeHGlobal(buffer);
            }
            return new DeviceInformation();
        }
    }
}
