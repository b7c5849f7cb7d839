/*
 * Sets up the web app so that the routes of the configured agents are both served and described in
 * Swagger. ConfigureServices registers ApiHostService; Configure resolves it, which builds every
 * agent, and reads their endpoints once. That one endpoint list feeds two places. A Swagger
 * pre-serialize filter replaces the generated paths with one operation per route, and the routing
 * table maps each GET, POST or PUT method to the route's handler. Request body schemas in the
 * document come from a fixed route-to-type table read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Core.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AzurePercept.Agents.Core.Models;
using Microsoft.AzurePercept.Agents.Service.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.SwaggerUI;

namespace Microsoft.AzurePercept.Agents.Service
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Registered as a singleton, so the agents are created once, on the first resolve in
            // Configure.
            services.AddSingleton<ApiHostService>();

            services.AddControllers();
            services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v1", new OpenApiInfo { Title = "Service", Version = "v1" });
            });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            app.UseRouting();

            // Resolving the service here runs ApiHostEntry.Configure, so configuration errors
            // surface at startup rather than on the first request.
            var service = app.ApplicationServices.GetService<ApiHostService>();
            IEnumerable<Endpoint> agentEndpoints = service.GetEndpoints();

            app.UseSwagger(c =>
            {
                // Runs whenever the Swagger document is served, and discards whatever paths
                // Swashbuckle generated from controllers, keeping only agent routes.
                c.PreSerializeFilters.Add((swagger, httpReq) =>
                {
                    OpenApiPaths openApiPaths = new OpenApiPaths();
                    foreach (var apiEndpoint in agentEndpoints)
                    {
                        OpenApiPathItem pathItem = new OpenApiPathItem();
                        // Only the first method of an endpoint is documented, so an endpoint
                        // mapped for both GET and POST shows just the first in Swagger.
                        Method apiMethod = apiEndpoint.Methods.FirstOrDefault();
                        var operation = new OpenApiOperation()
                        {
                            Description = apiMethod.Description,
                            RequestBody = GetOpenApiRequestBody(apiEndpoint.Route)
                        };
                        // Enum.Parse with ignoreCase true maps "GET" to OperationType.Get. A
                        // method name that is not an OperationType member throws.
                        pathItem.Operations.Add((OperationType)Enum.Parse(typeof(OperationType), apiMethod.Name, true), operation);
                        // Routes are kept without a leading slash, so one is added here:
                        // "deviceManagement/sensors/camera/snapshot" becomes
                        // "/deviceManagement/sensors/camera/snapshot". Two endpoints with the same
                        // route make Add throw, because the path collection is keyed by route.
                        openApiPaths.Add($"/{apiEndpoint.Route}", pathItem);
                    }

                    swagger.Paths = openApiPaths;
                    // Controller-derived schemas are cleared, since the request bodies above are
                    // built inline and reference none of them.
                    swagger.Components.Schemas.Clear();
                });
            });
            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "Service API V1");
            });

            // Each closure captures its own endpoint. A request to the route runs that endpoint's
            // handler through RouteHandlerExtensions.Handle, then copies the state, content type
            // and body onto the HTTP response.
            app.UseEndpoints(endpoints =>
            {
                foreach (var endpoint in agentEndpoints)
                {
                    foreach (var method in endpoint.Methods)
                    {
                        switch (method.Name)
                        {
                            case "GET":
                                endpoints.MapGet(endpoint.Route, async context =>
                                {
                                    var response = await endpoint.Handler.Handle(context);
                                    // The State value is cast straight to an int and used as the
                                    // HTTP status code.
                                    context.Response.StatusCode = (int)response.State;
                                    context.Response.ContentType = response.ContentType;
                                    // A null body leaves the response with only its status and
                                    // content type set.
                                    if (response.Body != null)
                                    {
                                        await context.Response.BodyWriter.WriteAsync(response.Body);
                                    }
                                });
                                break;
                            case "POST":
                                endpoints.MapPost(endpoint.Route, async context =>
                                {
                                    var response = await endpoint.Handler.Handle(context);
                                    context.Response.StatusCode = (int)response.State;
                                    context.Response.ContentType = response.ContentType;
                                    if (response.Body != null)
                                    {
                                        await context.Response.BodyWriter.WriteAsync(response.Body);
                                    }
                                });
                                break;
                            case "PUT":
                                endpoints.MapPut(endpoint.Route, async context =>
                                {
                                    var response = await endpoint.Handler.Handle(context);
                                    context.Response.StatusCode = (int)response.State;
                                    context.Response.ContentType = response.ContentType;
                                    if (response.Body != null)
                                    {
                                        await context.Response.BodyWriter.WriteAsync(response.Body);
                                    }
                                });
                                break;
                            // Methods other than GET, POST and PUT get no route, although the
                            // Swagger filter can still list them if they come first.
                            default:
                                break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Maps a known route to the type that describes its JSON request body, and returns that
        /// type's public properties. The match is exact and case-sensitive. Any other route returns
        /// null, which GetOpenApiRequestBody turns into an operation with no request body.
        /// </summary>
        private static PropertyInfo[] GetEntityProperty(string endpoint)
        {
            Type requestBodyType = null;

            switch (endpoint)
            {
                case "deviceManagement/sensors/camera/discovery":
                    requestBodyType = typeof(TimeoutDuration);
                    break;
                case "deviceManagement/sensors/camera/mediaprofiles":
                case "deviceManagement/sensors/camera/dnsinfo":
                case "deviceManagement/sensors/camera/deviceinfo":
                case "deviceManagement/sensors/camera/videosourceconfigs":
                    requestBodyType = typeof(RequestPayload);
                    break;
                case "deviceManagement/sensors/camera/videosourceconfig":
                    requestBodyType = typeof(VideoConfigRequestPayload);
                    break;
                case "deviceManagement/sensors/camera/snapshot":
                case "deviceManagement/sensors/camera/rtspstreamuri":
                    requestBodyType = typeof(MediaProfilePayload);
                    break;
                default:
                    return null;
            }

            return requestBodyType.GetProperties();
        }

        /// <summary>
        /// Builds an inline object schema with one property per public property of the route's
        /// request type, using the property's CLR name as the key. Types that match no number case
        /// fall back to their lowercased type name, which happens to suit String ("string") and
        /// Boolean ("boolean").
        /// </summary>
        private static OpenApiRequestBody GetOpenApiRequestBody(string route)
        {
            var property = new Dictionary<string, OpenApiSchema>();

            PropertyInfo[] props = GetEntityProperty(route);
            if (props == null)
            {
                return null;
            }

            foreach (var prop in props)
            {
                // Examples: an int has TypeCode.Int32, which lies between SByte and UInt64, so it
                // is "integer"; a double is "number". An enum reports its underlying integer type
                // code and so also becomes "integer". A nullable int reports TypeCode.Object and
                // gets the name "nullable`1".
                property.Add(prop.Name, new OpenApiSchema()
                {
                    // OpenAPI names every whole number "integer" and every other number "number".
                    Type = Type.GetTypeCode(prop.PropertyType) switch
                    {
                        >= TypeCode.SByte and <= TypeCode.UInt64 => "integer",
                        TypeCode.Single or TypeCode.Double or TypeCode.Decimal => "number",
                        _ => prop.PropertyType.Name.ToLower()
                    }
                });
            }
            return new OpenApiRequestBody
            {
                Content =
                {
                    ["application/json"] = new OpenApiMediaType
                    {
                        Schema = new OpenApiSchema
                        {
                            Type = "object",
                            Properties = property
                        }
                    }
                }
            };
        }
    }
}
