namespace Core.Models
{
    /// <summary>
    /// A camera request for one media profile.
    /// </summary>
    public class MediaProfilePayload : RequestPayload
    {
        public string mediaprofiletoken { get; set; }
    }
}
