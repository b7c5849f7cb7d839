namespace Microsoft.AzurePercept.Agents.Service.Bindings
{
    /// <summary>
    /// A binding exposes only its type name.
    /// </summary>
    public interface IBinding
    {       
        private static readonly string _type;
        public string Type { get; }     
    }
}
