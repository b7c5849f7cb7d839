namespace Microsoft.AzurePercept.Agents.Core.Providers
{
    /// <summary>
    /// A provider does the work behind an agent's endpoints.
    /// </summary>
    public interface IProvider
    {
        void Init(ProviderConfig config);
    }
}
