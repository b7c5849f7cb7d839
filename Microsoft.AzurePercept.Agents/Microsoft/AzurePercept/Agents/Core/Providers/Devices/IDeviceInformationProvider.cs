namespace Microsoft.AzurePercept.Agents.Core.Providers.Devices
{
    /// <summary>
    /// Describes the host device.
    /// </summary>
    public interface IDeviceInformationProvider : IProvider
    {
        DeviceInformation GetDeviceInformation();
    }
}
