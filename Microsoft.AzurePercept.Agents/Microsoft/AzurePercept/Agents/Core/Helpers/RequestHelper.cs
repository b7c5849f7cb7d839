using System.Text.Json;
using Microsoft.AzurePercept.Agents.Common;
using Microsoft.AzurePercept.Agents.Core.Models;

namespace Microsoft.AzurePercept.Agents.Core.Helpers
{
    /// <summary>
    /// Builds agent responses.
    /// </summary>
    public static class RequestHelper
    {
        /// <summary>
        /// This content type is the default for both builders, so a caller that passes no type
        /// always gets JSON with UTF-8.
        /// </summary>
        private const string JsonContentType = "application/json; charset=utf-8";

        public static AgentResponse CreateAgentResponseWithBody(State state, byte[] body, string contentType = JsonContentType)
        {
            return new AgentResponse
            {
                State = state,
                Body = body,
                ContentType = contentType
            };
        }

        /// <summary>
        /// Writes the body as JSON.
        /// </summary>
        public static AgentResponse CreateAgentResponse(State state, object body, string contentType = JsonContentType)
        {
            // The default serializer options keep C# property names as they are. A null body
            // becomes the four bytes "null".
            return CreateAgentResponseWithBody(state, JsonSerializer.SerializeToUtf8Bytes(body), contentType);
        }
    }
}
