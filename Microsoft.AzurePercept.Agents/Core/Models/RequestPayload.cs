namespace Core.Models
{
    /// <summary>
    /// The body of a camera request: the device service address and its credentials.
    /// </summary>
    public class RequestPayload
    {
        public string uri { get; set; }
        public string username { get; set; }
        public string password { get; set; }
    }
}
