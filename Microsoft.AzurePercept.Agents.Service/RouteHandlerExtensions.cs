/*
 * Adapts an HTTP request to the agent handler model. The method and the whole body become an
 * AgentRequest; the body is read as UTF-8 text and encoded back to bytes. The handler's
 * AgentResponse is then returned. Exceptions are caught and turned into responses instead of
 * reaching the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AzurePercept.Agents.Common;
using Microsoft.AzurePercept.Agents.Core.Helpers;
using Microsoft.AzurePercept.Agents.Core.Models;

namespace Microsoft.AzurePercept.Agents.Service
{
    static class RouteHandlerExtensions
    {
        public static Task<AgentResponse> Handle(this RouteHandler handler, HttpContext context)
        {
            // The handler call is synchronous, so the work runs inside a thread-pool task that
            // callers can await.
            return Task.Run(async () =>
            {
                AgentResponse response = null;
                try
                {
                    var request = new AgentRequest();
                    request.Method = context.Request.Method;
                    using (var reader = new StreamReader(context.Request.Body))
                    {
                        request.Body = Encoding.UTF8.GetBytes(await reader.ReadToEndAsync());
                    }
                    response = handler.Handle(request);
                }
                catch (AgentException e)
                {
                    // An AgentException that carries its own body keeps that body, and its State
                    // becomes the status. Otherwise the exception message, encoded as UTF-8,
                    // becomes the body.
                    if (e.Body != null && e.Body.Length > 0)
                    {
                        response = RequestHelper.CreateAgentResponseWithBody(e.State, e.Body, "application/json; charset=utf-8");
                    }
                    else
                    {
                        response = RequestHelper.CreateAgentResponseWithBody(e.State, Encoding.UTF8.GetBytes(e.Message), "application/json; charset=utf-8");
                    }
                }
                catch (Exception e)
                {
                    // Any other exception maps to State.BadRequest, with the exception message as
                    // the body.
                    response = RequestHelper.CreateAgentResponseWithBody(State.BadRequest, Encoding.UTF8.GetBytes(e.Message), "application/json; charset=utf-8");
                }
                return response;
            });
        }
    }
}
