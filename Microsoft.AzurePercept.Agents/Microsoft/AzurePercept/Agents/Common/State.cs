namespace Microsoft.AzurePercept.Agents.Common
{
    /// <summary>
    /// The outcome of an agent call. Each value is the HTTP status code that the service answers.
    /// </summary>
    public enum State
    {
        Ok = 200,
        BadRequest = 400,
        InternalServerError = 500,
        VendorTypeNotRecognized = 501,
        UnknownError = 520
    }
}
