/*
 * Handles a telemetry configuration update request. It asks the shared Observer instance to check
 * its configuration, retries failed checks with jittered backoff, and turns the outcome into an
 * agent response. OnUpdateConfig blocks on the async helper and replaces its default message with
 * the check result when one is returned. A failure that remains after all retries surfaces as an
 * InternalServerError AgentException.
 */
using Core.Providers.Devices;
using Models = Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Core.Helpers;
using Microsoft.AzurePercept.Agents.Core.Providers;
using Microsoft.AzurePercept.Agents.Common;
using Microsoft.AzurePercept.Agents.Common.Observability;
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Polly.Contrib.WaitAndRetry;


namespace Providers.Devices {
    public class TelemetryUpdateProvider : ITelemetryUpdateProvider {
        public void Init(ProviderConfig config) { }

        public Models.AgentResponse OnUpdateConfig(Models.AgentRequest agentRequest) {
            AppLogging.LogInformation<TelemetryUpdateProvider>($"deviceManagement/telemetry/config was called");
            string result = "Can't update the telemetry config";
            // Default reply is State.Ok carrying the failure text, so an empty or null check
            // result still returns OK with that message.
            Models.AgentResponse response = RequestHelper.CreateAgentResponseWithBody(State.Ok, Encoding.UTF8.GetBytes(result));
            try {
                // WhenAll over a single task yields an array with one element. Reading Result
                // blocks the calling thread until that task completes, and a fault arrives as an
                // AggregateException that the catch below handles.
                var updateConfigResults = Task.WhenAll(UpdateConfigAsync());
                // Only a null result keeps the default response. Any non-null string, including an
                // empty one, replaces it with a response built from that text.
                if (updateConfigResults != null && updateConfigResults.Result != null && updateConfigResults.Result.First() != null) {
                    result = updateConfigResults.Result.First();
                    response = RequestHelper.CreateAgentResponse(State.Ok, result);
                }
                AppLogging.LogInformation<TelemetryUpdateProvider>($"deviceManagement/telemetry/config finished");
            }
            catch (System.Exception e) {
                AppLogging.LogError<TelemetryUpdateProvider>($"deviceManagement/telemetry/config throws an {e.Message}.");
                // Any exception, including one rethrown after the last retry, becomes an
                // InternalServerError AgentException with the full exception text.
                throw new Models.AgentException(State.InternalServerError, $"failed to update telemetry config:{e}");
            }
            return response;
        }

        private async Task<string> UpdateConfigAsync() {
            int maxConcurrentCalls = 1;
            int maxCount = 3;
            int delayInMilliseconds = 50;
            int retryCount = 3;
            // The semaphore is created inside each call, starting with one free slot out of a
            // maximum of three.
            var mutex = new SemaphoreSlim(maxConcurrentCalls, maxCount);
            var retryPolicy = this.CreateRetryPolicy(delayInMilliseconds, retryCount);
            string updateConfigResult = string.Empty;
            // The lambda writes to the captured local, so the method returns the value from the
            // attempt that succeeded.
            Action updateConfigAction = () => { updateConfigResult = Observer.GetInstance().CheckConfigForUpdate(); };
            await mutex.WaitAsync().ConfigureAwait(false);
            try {
                // Execute runs synchronously, making the first attempt plus up to three retries,
                // so there are at most four calls. If the last retry also fails, its exception
                // propagates.
                retryPolicy.Execute(updateConfigAction);
                AppLogging.LogInformation<TelemetryUpdateProvider>($"CheckConfig result:{JsonSerializer.Serialize(updateConfigResult)}.");
            }
            finally {
                mutex.Release();
            }
            return updateConfigResult;
        }

        private Polly.Retry.RetryPolicy CreateRetryPolicy(int delayMS, int retryCount) {
            // Produces retryCount randomized delays whose first has a median near delayMS, which
            // is 50 ms as passed from UpdateConfigAsync.
            System.Collections.Generic.IEnumerable<TimeSpan> jitterDelay = Backoff.DecorrelatedJitterBackoffV2(medianFirstRetryDelay: TimeSpan.FromMilliseconds(delayMS), retryCount: retryCount);
            // Every exception type triggers a retry, not only transient ones.
            return Polly.Policy.Handle<System.Exception>().WaitAndRetry(jitterDelay);
        }
    }
}
