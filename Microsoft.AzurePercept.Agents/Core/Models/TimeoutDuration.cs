namespace Core.Models
{
    /// <summary>
    /// The body of a discovery request: how long to wait for answers, in milliseconds.
    /// </summary>
    public class TimeoutDuration
    {
        public uint duration { get; set; }
    }
}
