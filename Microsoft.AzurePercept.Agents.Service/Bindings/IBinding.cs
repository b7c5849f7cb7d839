/*
 * Contract for a binding, which exposes only a read-only type name.
 */
namespace Microsoft.AzurePercept.Agents.Service.Bindings
{
    public interface IBinding
    {       
        public string Type { get; }     
    }
}
