/*
 * Exposes ONVIF camera operations as request handlers: network discovery, media profiles, RTSP
 * stream URI, DNS settings, device information, video source configurations and a resized JPEG
 * snapshot. Each public On* handler checks and deserializes the JSON request body and prepares a
 * fallback response holding a fixed quoted message. It then blocks on a private async helper that
 * connects through CameraManager inside a Polly retry policy built by CreateRetryPolicy. When the
 * handler's check on the helper's result passes, that result replaces the fallback. Failures
 * raised inside the handler's try are logged and rethrown as an AgentException, and no state is
 * kept between calls.
 */
using Core.Models;
using Microsoft.AzurePercept.Agents.Common;
using OnvifCamera;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Core.Providers.Devices;
using Microsoft.AzurePercept.Agents.Core.Providers;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Helpers;
using Microsoft.AzurePercept.Agents.Common.Observability;
using Polly;
using Polly.Contrib.WaitAndRetry;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;

namespace Providers.Devices
{
    public class OnvifCameraProvider : IOnvifCameraProvider
    {
        /// <summary>
        /// Ignores the configuration; nothing is stored, so every handler works only from its own
        /// request.
        /// </summary>
        public void Init(ProviderConfig config) { }

        public AgentResponse OnDiscoverCameras(AgentRequest agentRequest)
        {
            AppLogging.LogInformation<OnvifCameraProvider>("Camera/discovery was called");

            // Discovery listens for 5000 ms unless the request body supplies a non-zero duration.
            uint timeInMillisecond = 5000;
            var discoveredCameras = 0;
            var timeoutDuration = new TimeoutDuration();

            // A null request or an empty body keeps the freshly constructed TimeoutDuration; this
            // body is decoded as ASCII, while the other handlers decode UTF-8.
            if (agentRequest != null && agentRequest.Body.Length != 0)
            {
                timeoutDuration = JsonSerializer.Deserialize<TimeoutDuration>(Encoding.ASCII.GetString(agentRequest.Body));
            }

            // With discoveredCameras fixed at 0 this reads {"Discovered cameras":"0"}, and it is
            // sent only when the discovery result itself is null, because a search that finds
            // nothing yields an empty array, which passes the check below.
            var responseBody = $"{{\"Discovered cameras\":\"{discoveredCameras}\"}}";
            var response = RequestHelper.CreateAgentResponseWithBody(State.Ok, Encoding.UTF8.GetBytes(responseBody), "application/json; charset=utf-8");
            // Zero means no duration was given: a duration of 2000 gives a 2000 ms search, while 0
            // falls back to 5000.
            timeInMillisecond = timeoutDuration.duration != 0 ? timeoutDuration.duration : timeInMillisecond;

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF discovery operation was called.");
                // WhenAll over a single task yields an array holding that task's one result;
                // reading Result below blocks the calling thread until discovery and all its
                // retries end, and any failure surfaces there as an AggregateException.
                var responseStream = Task.WhenAll(DiscoverCameraAsync(timeInMillisecond));
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF discovery operation finished");

                // The first element is the DiscoveryResponse array itself, so an empty array still
                // replaces the fallback body.
                if (responseStream.Result.FirstOrDefault() != null)
                {
                    response = RequestHelper.CreateAgentResponse(State.Ok, responseStream.Result.First(), "application/json; charset=utf-8");
                }

                AppLogging.LogInformation<OnvifCameraProvider>("Camera/discovery finished");
                return response;
            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>("Camera/discovery throws an " + e.Message + ".");
                // Interpolating the exception uses its ToString, so the message carries the full
                // text including inner exceptions and stack trace.
                throw new AgentException(State.InternalServerError, $"failed to discover ONVIF cameras:{e}");
            }
        }

        /// <summary>
        /// Runs DiscoveryClient.FindTaskAsync for the given window under the retry policy and
        /// returns what the last successful attempt assigned; if every attempt throws, the final
        /// exception propagates out of Execute to the caller.
        /// </summary>
        private async Task<DiscoveryResponse[]> DiscoverCameraAsync(uint duration)
        {
            var mutex = new SemaphoreSlim(1, 3);
            // A 50 ms median first delay with 3 retries allows up to four attempts in all.
            var retryPolicy = CreateRetryPolicy(50, 3);
            // Starts as an empty array, so the caller gets an empty result rather than null unless
            // an attempt assigns null.
            var discoveryResults = new List<DiscoveryResponse>().ToArray();

            var DiscoverCameraAction = new Action(() =>
            {
                // The lambda blocks on the async search and writes the captured variable; Execute
                // runs it synchronously, so the value is set before the log line below reads it.
                discoveryResults = DiscoveryClient.FindTaskAsync(duration).Result;
            });

            await mutex.WaitAsync().ConfigureAwait(false);

            try
            {
                // The policy catches any exception from an attempt, including the
                // AggregateException thrown by .Result, waits a jittered delay and reruns the
                // whole search; after the third retry fails, that exception propagates.
                retryPolicy.Execute(DiscoverCameraAction);
                AppLogging.LogInformation<OnvifCameraProvider>($"Discovered result:{JsonSerializer.Serialize(discoveryResults)}.");
            }
            finally
            {
                // Releasing in finally returns the slot even when every attempt failed and the
                // exception is leaving the method.
                mutex.Release();
            }

            return discoveryResults;
        }
        public AgentResponse OnGetMediaProfiles(AgentRequest request)
        {
            AppLogging.LogInformation<OnvifCameraProvider>("camera/mediaprofiles was called");

            // A null body throws ArgumentNullException before the try, so it reaches the caller
            // unwrapped rather than as an AgentException.
            if (request.Body == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var responseBody = "\"Can't find the requested media profiles\"";
            var requestPayload = new RequestPayload();

            // An empty body keeps a default RequestPayload instead of being rejected, so a missing
            // address only shows up when the retried action tries to connect, where the failure is
            // retried and then wrapped.
            if (request.Body.Length != 0)
            {
                // Deserialization runs outside the try, so malformed JSON surfaces as the
                // serializer's own exception, not as an AgentException.
                requestPayload = JsonSerializer.Deserialize<RequestPayload>(Encoding.UTF8.GetString(request.Body));
            }

            AgentResponse response = RequestHelper.CreateAgentResponseWithBody(State.Ok, Encoding.UTF8.GetBytes(responseBody), "application/json; charset=utf-8");

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetProfiles operation was called");
                var responseStream = Task.WhenAll(GetMediaProfilesAsync(requestPayload));
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetProfiles operation finished");

                // First() is the ProfileInfo array; it is null only when the camera query returned
                // null, which keeps the fallback message.
                if (responseStream.Result.First() != null)
                {
                    response = RequestHelper.CreateAgentResponse(State.Ok, responseStream.Result.First(), "application/json; charset=utf-8");
                }

                AppLogging.LogInformation<OnvifCameraProvider>("camera/mediaprofiles finished");
                return response;

            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>("Camera/mediaprofiles throws an " + e.Message + ".");
                throw new AgentException(State.InternalServerError, $"failed to get mediaprofiles:{e}");
            }
        }

        /// <summary>
        /// Connects with the payload's address and credentials, builds a media controller and reads
        /// the camera's profiles under the retry policy; the result is whatever the last successful
        /// attempt returned.
        /// </summary>
        private async Task<ProfileInfo[]> GetMediaProfilesAsync(RequestPayload requestPayload)
        {
            var mutex = new SemaphoreSlim(1, 3);
            ProfileInfo[] mediaProfileInfos = null;
            var retryPolicy = CreateRetryPolicy(50, 3);

            var GetMediaProfilesAction = new Action(() =>
            {
                // Connecting inside the action, rather than once before it, means connection and
                // authentication failures are retried along with the profile query itself.
                var manager = CameraManager.CreateCameraManager(
                  new Uri(requestPayload.uri),
                  requestPayload.username,
                  requestPayload.password).Result;

                var media = manager.CreateMediaController();
                mediaProfileInfos = media.GetCameraProfilesAsync().Result;
            });

            await mutex.WaitAsync().ConfigureAwait(false);

            try
            {
                retryPolicy.Execute(GetMediaProfilesAction);
                AppLogging.LogInformation<OnvifCameraProvider>($"media profiles:{JsonSerializer.Serialize(mediaProfileInfos)}.");
            }
            finally
            {
                mutex.Release();
            }

            return mediaProfileInfos;
        }
        public AgentResponse OnGetRTSPStreamUri(AgentRequest request)
        {
            AppLogging.LogInformation<OnvifCameraProvider>("Camera/rtspstreamuri was called.");

            // Null and empty bodies are both rejected with BadRequest before the try, so that
            // state reaches the caller unchanged.
            if (request.Body == null || request.Body.Length == 0)
            {
                throw new AgentException(State.BadRequest, "empty request body");
            }

            var responseBody = "\"Can't find the requested rtsp stream uri.\"";
            // The payload adds mediaprofiletoken to the address and credentials; it is
            // deserialized outside the try, so malformed JSON is not wrapped.
            var requestPayload = JsonSerializer.Deserialize<MediaProfilePayload>(Encoding.UTF8.GetString(request.Body));

            AgentResponse response = RequestHelper.CreateAgentResponseWithBody(State.Ok, Encoding.UTF8.GetBytes(responseBody), "application/json; charset=utf-8");

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetStreamUri operation was called.");
                // Building the Uri inside the try turns a malformed address into an
                // AgentException.
                var uri = new Uri(requestPayload.uri);
                var responseStream = Task.WhenAll(GetStreamUriAsync(uri, requestPayload.username, requestPayload.password, requestPayload.mediaprofiletoken));
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetStreamUri operation finished");

                // Only a null URI keeps the fallback; an empty string from the helper passes this
                // check and is sent as the result.
                if (responseStream.Result.First() != null)
                {
                    response = RequestHelper.CreateAgentResponse(State.Ok, responseStream.Result.First(), "application/json; charset=utf-8");
                }
                AppLogging.LogInformation<OnvifCameraProvider>("Camera/rtspstreamuri finished");
                return response;
            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>("camera/rtspstreamuri throws an " + e.Message + ".");
                // Failures here are reported with UnknownError, while the other handlers use
                // InternalServerError.
                throw new AgentException(State.UnknownError, $"failed to get RTSP Uri information:{e}");
            }
        }

        /// <summary>
        /// Asks the camera for the stream address of the given media profile, reconnecting on each
        /// retry, and returns the last successful answer or string.Empty if none was assigned.
        /// </summary>
        private async Task<string> GetStreamUriAsync(Uri uri, string username, string password, string mediaprofiletoken)
        {
            var mutex = new SemaphoreSlim(1, 3);
            var streamUri = string.Empty;
            var retryPolicy = CreateRetryPolicy(50, 3);

            var GetStreamUriAction = new Action(() =>
            {
                var manager = CameraManager.CreateCameraManager(uri, username, password).Result;
                var media = manager.CreateMediaController();
                var mediaProfileInfos = media.GetCameraProfilesAsync().Result;
                // Stream type and transport are fixed to unicast RTP over RTSP; only the profile
                // token changes per request.
                streamUri = media.GetStreamUriAsync(mediaprofiletoken, StreamType.RTP_Unicast, TransportProtocol.RTSP).Result;              
            });

            await mutex.WaitAsync().ConfigureAwait(false);

            try
            {
                retryPolicy.Execute(GetStreamUriAction);
                AppLogging.LogInformation<OnvifCameraProvider>($"RTSP stream uri:{streamUri}");
            }
            finally
            {
                mutex.Release();
            }

            return streamUri;
        }

        public AgentResponse OnGetDNS(AgentRequest request)
        {
            AppLogging.LogInformation<OnvifCameraProvider>("camera/dnsinfo was called");

            // The body is required here, unlike media profiles, and an empty one is rejected as
            // BadRequest before any camera contact.
            if (request.Body == null || request.Body.Length == 0)
            {
                throw new AgentException(State.BadRequest, "empty request body");
            }

            var responseBody = "\"Can't find the requested DNS information.\"";
            var requestPayload = JsonSerializer.Deserialize<RequestPayload>(Encoding.UTF8.GetString(request.Body));

            AgentResponse response = RequestHelper.CreateAgentResponseWithBody(State.Ok, Encoding.UTF8.GetBytes(responseBody), "application/json; charset=utf-8");
          
            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetDNS operation was called");
                // Constructing the Uri inside the try means an invalid address becomes an
                // AgentException with InternalServerError.
                var uri = new Uri(requestPayload.uri);
                var userName = requestPayload.username;
                var password = requestPayload.password;
                var responseStream = Task.WhenAll(GetDNSInfoAsync(uri, userName, password));
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetDNS operation finished");

                if (responseStream != null)
                {
                    // First() is the single DNSInfo produced by the helper, passed to
                    // CreateAgentResponse as the response content.
                    response = RequestHelper.CreateAgentResponse(State.Ok, responseStream.Result.First(), "application/json; charset=utf-8");
                }
                AppLogging.LogInformation<OnvifCameraProvider>("camera/dnsinfo finished");
                return response;
            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>("camera/dnsinfo throws an " + e.Message);
                throw new AgentException(State.InternalServerError, $"failed to get the requested DNS information:{e}");
            }
        }

        /// <summary>
        /// Reads DNS settings directly from the camera manager, without a media controller,
        /// retrying connection and query together.
        /// </summary>
        private async Task<DNSInfo> GetDNSInfoAsync(Uri uri, string userName, string password)
        {
            var mutex = new SemaphoreSlim(1, 3);
            var retryPolicy = CreateRetryPolicy(50, 3);
            // Pre-initialized so the log line has a value; after a successful attempt it holds the
            // camera's answer.
            DNSInfo info = new DNSInfo();

            var GetDnsInfoAction = new Action(() =>
            {
                var manager = CameraManager.CreateCameraManager(uri, userName, password).Result;
                info = manager.GetDNS().Result;
            });

            await mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                retryPolicy.Execute(GetDnsInfoAction);
                // Interpolation logs the DNSInfo through its ToString.
                AppLogging.LogInformation<OnvifCameraProvider>($"DNS Info:{info}");
            }
            finally
            {
                mutex.Release();
            }
            return info;
        }

        public AgentResponse OnGetDeviceInfo(AgentRequest request)
        {
            AppLogging.LogInformation<OnvifCameraProvider>("camera/deviceinfo was called");

            if (request.Body == null || request.Body.Length == 0)
            {
                throw new AgentException(State.BadRequest, "empty request body");
            }

            var responseBody = "\"Can't get the basic information from the device.\"";
            // Unlike the DNS handler, deserialization and the Uri constructor run before the try,
            // so malformed JSON or an invalid address reaches the caller unwrapped.
            var requestPayload = JsonSerializer.Deserialize<RequestPayload>(Encoding.UTF8.GetString(request.Body));
            var uri = new Uri(requestPayload.uri);
            var userName = requestPayload.username;
            var password = requestPayload.password;
            AgentResponse response = RequestHelper.CreateAgentResponseWithBody(State.Ok, Encoding.UTF8.GetBytes(responseBody), "application/json; charset=utf-8");

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetDeviceInfo operation was called");
                var responseStream = Task.WhenAll(GetDeviceInfoAsync(uri, userName, password));
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetDeviceInfo operation finished");

                if (!string.IsNullOrEmpty(responseStream.Result.ToString()))
                {
                    // First() is the single DeviceInformation returned by the helper.
                    response = RequestHelper.CreateAgentResponse(State.Ok, responseStream.Result.First(), "application/json; charset=utf-8");
                }

                AppLogging.LogInformation<OnvifCameraProvider>("camera/deviceinfo finished");
                return response;
            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>("camera/deviceinfo throws an " + e.Message);
                throw new AgentException(State.InternalServerError, $"failed to get the requested device information:{e}");
            }
        }

        /// <summary>
        /// Connects and reads the camera's basic device information, retrying connection and query
        /// together; returns the last successful attempt's value.
        /// </summary>
        private async Task<DeviceInformation> GetDeviceInfoAsync(Uri uri, string userName, string password)
        {
            var mutex = new SemaphoreSlim(1, 3);
            var retryPolicy = CreateRetryPolicy(50, 3);
            DeviceInformation deviceInformation = new DeviceInformation();

            var GetDeviceInfoAction = new Action(() =>
            {
                var manager = CameraManager.CreateCameraManager(uri, userName, password).Result;
                deviceInformation = manager.GetCameraInfo().Result;
            });

            await mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                retryPolicy.Execute(GetDeviceInfoAction);
                AppLogging.LogInformation<OnvifCameraProvider>($"Device info:{deviceInformation}");
            }
            finally
            {
                mutex.Release();
            }
            return deviceInformation;
        }

        public AgentResponse OnGetVideoSourceConfigs(AgentRequest request)
        {
            AppLogging.LogInformation<OnvifCameraProvider>("camera/videosourceconfigs was called");

            if (request.Body == null || request.Body.Length == 0)
            {
                throw new AgentException(State.BadRequest, "empty request body");
            }

            var responseBody = "\"Can't get the video source configuration from the device.\"";
            // Same payload shape as DNS and device info: address, username and password, all read
            // before the try.
            var requestPayload = JsonSerializer.Deserialize<RequestPayload>(Encoding.UTF8.GetString(request.Body));
            var uri = new Uri(requestPayload.uri);
            var userName = requestPayload.username;
            var password = requestPayload.password;
            AgentResponse response = RequestHelper.CreateAgentResponseWithBody(State.Ok, Encoding.UTF8.GetBytes(responseBody), "application/json; charset=utf-8");

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetVideoSourceConfigurations operation was called");
                var responseStream = Task.WhenAll(GetVideoSourceConfigurations(uri, userName, password));
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetVideoSourceConfigurations operation finished");

                if (!string.IsNullOrEmpty(responseStream.Result.ToString()))
                {
                    // First() is the SourceConfig array; it may be null if the camera returned
                    // none.
                    response = RequestHelper.CreateAgentResponse(State.Ok, responseStream.Result.First(), "application/json; charset=utf-8");
                }

                AppLogging.LogInformation<OnvifCameraProvider>("camera/videosourceconfigs finished");
                return response;
            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>("camera/videosourceconfigs throws an " + e.Message);
                throw new AgentException(State.InternalServerError, $"failed to get the video source configurations from the device:{e}");
            }
        }

        /// <summary>
        /// Lists all video source configurations through a media controller, retrying connection
        /// and query together; stays null if the query itself returned null.
        /// </summary>
        private async Task<SourceConfig[]> GetVideoSourceConfigurations(Uri uri, string userName, string password)
        {
            var mutex = new SemaphoreSlim(1, 3);
            var retryPolicy = CreateRetryPolicy(50, 3);
            SourceConfig[] videoSourceConfigs = null;

            var GetVideoSourceConfigsAction = new Action(() =>
            {
                var manager = CameraManager.CreateCameraManager(uri, userName, password).Result;
                var mediaController = manager.CreateMediaController();
                videoSourceConfigs = mediaController.GetSourceConfigsAsync().Result;
            });

            await mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                retryPolicy.Execute(GetVideoSourceConfigsAction);
                AppLogging.LogInformation<OnvifCameraProvider>($"VideoSource Configs:{videoSourceConfigs}");
            }
            finally
            {
                mutex.Release();
            }

            return videoSourceConfigs;
        }

        public AgentResponse OnGetVideoSourceConfig(AgentRequest request)
        {
            AppLogging.LogInformation<OnvifCameraProvider>("camera/videosourceconfig was called");

            if (request.Body == null || request.Body.Length == 0)
            {
                throw new AgentException(State.BadRequest, "empty request body");
            }

            var responseBody = "\"Can't get the video source configuration from the device.\"";
            // VideoConfigRequestPayload adds videosourcetoken, which selects the one source
            // configuration to read.
            var requestPayload = JsonSerializer.Deserialize<VideoConfigRequestPayload>(Encoding.UTF8.GetString(request.Body));
            var uri = new Uri(requestPayload.uri);
            var userName = requestPayload.username;
            var password = requestPayload.password;
            var videoSourceToken = requestPayload.videosourcetoken;
            AgentResponse response = RequestHelper.CreateAgentResponseWithBody(State.Ok, Encoding.UTF8.GetBytes(responseBody), "application/json; charset=utf-8");

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetVideoSourceConfiguration operation was called");
                var responseStream = Task.WhenAll(GetVideoSourceConfiguration(uri, userName, password, videoSourceToken));
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetVideoSourceConfiguration operation finished");

                if (!string.IsNullOrEmpty(responseStream.Result.ToString()))
                {
                    response = RequestHelper.CreateAgentResponse(State.Ok, responseStream.Result.First(), "application/json; charset=utf-8");
                }
                AppLogging.LogInformation<OnvifCameraProvider>("camera/videosourceconfig finished");
                return response;
            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>("camera/videosourceconfig throws an " + e.Message);
                throw new AgentException(State.InternalServerError, $"failed to get the video source configuration from the device:{e}");
            }
        }

        /// <summary>
        /// Reads a single video source configuration by token through a media controller,
        /// reconnecting on each retry.
        /// </summary>
        private async Task<SourceConfig> GetVideoSourceConfiguration(Uri uri, string userName, string password, string videoSourceToken)
        {
            var mutex = new SemaphoreSlim(1, 3);
            var retryPolicy = CreateRetryPolicy(50, 3);
            SourceConfig videoSourceConfig = new SourceConfig();

            var GetVideoSourceConfigAction = new Action(() =>
            {
                var manager = CameraManager.CreateCameraManager(uri, userName, password).Result;
                var mediaController = manager.CreateMediaController();
                videoSourceConfig = mediaController.GetSourceConfigAsync(videoSourceToken).Result;
            });

            await mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                retryPolicy.Execute(GetVideoSourceConfigAction);
                AppLogging.LogInformation<OnvifCameraProvider>($"VideoSource Configs:{videoSourceConfig}");
            }
            finally
            {
                mutex.Release();
            }

            return videoSourceConfig;
        }

        public AgentResponse OnGetSnapShot(AgentRequest request)
        {
            AppLogging.LogInformation<OnvifCameraProvider>("camera/snapshot was called");

            if (request.Body == null || request.Body.Length == 0)
            {
                throw new AgentException(State.BadRequest, "empty request body");
            }

            var responseBody = "\"Can't get the request snapshot.\"";
            // The payload's mediaprofiletoken selects which profile the snapshot is taken from.
            var requestPayload = JsonSerializer.Deserialize<MediaProfilePayload>(Encoding.UTF8.GetString(request.Body));
            var uri = new Uri(requestPayload.uri);
            var userName = requestPayload.username;
            var password = requestPayload.password;
            var mediaProfileToken = requestPayload.mediaprofiletoken;
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            AgentResponse response = RequestHelper.CreateAgentResponseWithBody(State.Ok, Encoding.UTF8.GetBytes(responseBody), "application/json; charset=utf-8");

            try
            {
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetSnapshotUri operation was called");
                // The helper returns base64 text of the resized JPEG, or string.Empty if no
                // attempt assigned it.
                var responseStream = Task.WhenAll(GetSnapshotBase64StringAsync(uri, userName, password, mediaProfileToken));
                AppLogging.LogInformation<OnvifCameraProvider>("ONVIF GetSnapshotUri operation finished");

                if (!string.IsNullOrEmpty(responseStream.Result.ToString()))
                {
                    // Serializing a string yields a JSON string literal, so the body is the base64
                    // text wrapped in double quotes, matching the quoted fallback messages.
                    responseBody = JsonSerializer.Serialize(responseStream.Result.First(), options);
                    AppLogging.LogInformation<OnvifCameraProvider>("ONVIF responseBody:" + responseBody);

                    // Built directly so the body is exactly the serialized bytes, with no further
                    // processing by RequestHelper.
                    response = new AgentResponse()
                    {
                        State = State.Ok,
                        ContentType = "application/json; charset=utf-8"
                    };

                    response.Body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(responseStream.Result.First(), options));
                }

                AppLogging.LogInformation<OnvifCameraProvider>("camera/snapshot finished.");
                return response;
            }
            catch (Exception e)
            {
                AppLogging.LogError<OnvifCameraProvider>("camera/snapshot throws an " + e.Message);
                throw new AgentException(State.InternalServerError, $"failed to get the snapshot from the device:{e}");
            }
        }

        /// <summary>
        /// Downloads a snapshot for the profile, decodes it with ImageSharp, shrinks it, re-encodes
        /// it as JPEG and returns it as base64; every retry repeats the download and the image
        /// work.
        /// </summary>
        private async Task<string> GetSnapshotBase64StringAsync(Uri uri, string userName, string password, string mediaProfileToken)
        {
            var mutex = new SemaphoreSlim(1, 3);
            var retryPolicy = CreateRetryPolicy(50, 3);
            string resizedBase64String = string.Empty;

            var GetSnapshotUriAction = new Action(() =>
            {
                var manager = CameraManager.CreateCameraManager(uri, userName, password).Result;
                var mediaController = manager.CreateMediaController();
                var data = mediaController.GetSnapshotAsync(mediaProfileToken, -1).Result;
                var stream = new MemoryStream(data);

                // Image.Load detects the format from the bytes and throws if they cannot be
                // decoded, which the policy treats as a failed attempt and retries.
                using (Image image = Image.Load(stream))
                using (var ms = new MemoryStream())
                {
                    // Both sizes are given, so the output is exactly 308 by 179 pixels whatever
                    // the source aspect ratio; bicubic resampling is used to scale it.
                    image.Mutate(x => x.Resize(308, 179, KnownResamplers.Bicubic));
                    // Quality 75 trades size for fidelity; the encoded bytes land in the in-memory
                    // stream read on the next line.
                    image.SaveAsJpeg(ms, new JpegEncoder() { Quality = 75 });
                    byte[] imageBytes = ms.ToArray();
                    // Base64 uses four characters per three bytes, so a 12,000-byte JPEG becomes
                    // 16,000 characters, with no line breaks inserted.
                    resizedBase64String = Convert.ToBase64String(imageBytes, Base64FormattingOptions.None);
                }
            });

            await mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                retryPolicy.Execute(GetSnapshotUriAction);
                // The whole base64 string is written to the log.
                AppLogging.LogInformation<OnvifCameraProvider>("SnapshotBase64String:" + resizedBase64String);
            }
            finally
            {
                mutex.Release();
            }

            return resizedBase64String;
        }

        /// <summary>
        /// Builds a synchronous policy that handles every exception type and waits between attempts
        /// using DecorrelatedJitterBackoffV2 delays: randomized, with the first delay's median near
        /// delayMS and later delays growing. retryCount delays allow retryCount + 1 attempts; for
        /// (50, 3) that is four attempts. Waits block the calling thread, and once the delays are
        /// used up the last exception is rethrown.
        /// </summary>
        private Polly.Retry.RetryPolicy CreateRetryPolicy(int delayMS, int retryCount)
        {
            var delays = Backoff.DecorrelatedJitterBackoffV2(medianFirstRetryDelay: TimeSpan.FromMilliseconds(delayMS),
                                                                 retryCount: retryCount);
            return Policy.Handle<Exception>().WaitAndRetry(delays);
        }
    }
}
