using System;
using Microsoft.AzurePercept.Agents.Common;

namespace Microsoft.AzurePercept.Agents.Core.Models
{
    /// <summary>
    /// A failure that reaches the caller with its state as the status code, and its body, or
    /// else its message.
    /// </summary>
    public class AgentException : Exception
    {
        public AgentException(State state, string message) : base(message)
        {
            this.State = state;
        }

        public State State { get; }
        public byte[] Body { get; set; }
    }
}
