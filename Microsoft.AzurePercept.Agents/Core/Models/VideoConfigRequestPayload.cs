namespace Core.Models
{
    /// <summary>
    /// A camera request for one video source configuration.
    /// </summary>
    public class VideoConfigRequestPayload : RequestPayload
    {
        public string videosourcetoken { get; set; }
    }
}
