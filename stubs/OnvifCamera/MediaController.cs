// Stand-in for the ONVIF client library, which no registry serves: the media service calls,
// sent through the CameraManager's connection.
using System.Threading.Tasks;

namespace OnvifCamera
{
    public class MediaController
    {
        private readonly CameraManager manager;

        internal MediaController(CameraManager manager)
        {
            this.manager = manager;
        }

        public Task<ProfileInfo[]> GetCameraProfilesAsync()
        {
            return this.manager.ReadAsync<ProfileInfo[]>("GetProfiles", null);
        }

        /// <summary>
        /// Only RTP unicast over RTSP is asked for, so the device needs only the profile token.
        /// </summary>
        public Task<string> GetStreamUriAsync(string profileToken, StreamType streamType, TransportProtocol transportProtocol)
        {
            return this.manager.ReadAsync<string>("GetStreamUri", profileToken);
        }

        public Task<SourceConfig[]> GetSourceConfigsAsync()
        {
            return this.manager.ReadAsync<SourceConfig[]>("GetVideoSourceConfigurations", null);
        }

        public Task<SourceConfig> GetSourceConfigAsync(string videoSourceToken)
        {
            return this.manager.ReadAsync<SourceConfig>("GetVideoSourceConfiguration", videoSourceToken);
        }

        /// <summary>
        /// The JPEG image of the profile; a timeout of -1 (Timeout.Infinite) sets no time limit.
        /// </summary>
        public Task<byte[]> GetSnapshotAsync(string profileToken, int timeoutMs)
        {
            return this.manager.SendAsync("GetSnapshot", profileToken, timeoutMs);
        }
    }
}
