using System.Collections.Generic;

namespace Microsoft.AzurePercept.Agents.Core.Providers
{
    /// <summary>
    /// A provider's free-form config map.
    /// </summary>
    public class ProviderConfig : Dictionary<string, string>
    {
    }
}
