/*
 * Serves two GET handlers, each tagged with its route: one returns the version and current UTC
 * time to any caller, the other checks the caller's token, requests a status from the service
 * through WebAPI, and maps each outcome to a reply.
 */
using Companion;
using Companion.SharedPayloads;
using Harmony;
using Harmony.Grounds;
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;

namespace Companion.Endpoints
{
    public class Defaults : Endpoint
    {
        [ApiEndpoint("/api/version", EndpointType.GET)]
        public static async Task<IResult> PingEndpoint(HttpContext context)
        {
            // Version falls back to "N/A" when the registry has none; the timestamp uses the
            // server's current culture format.
            var reply = new PingPayload()
            {
                Version = ApplicationRegistry.Instance.Read<string>("Version").OrElse(() => "N/A").Value,
                Timestamp = DateTime.UtcNow.ToString()
            };

            return await Task.FromResult(Results.Json(reply));
        }

        [ApiEndpoint("/api/status", EndpointType.GET)]
        public static async Task<IResult> AppStatusEndpoint(HttpContext context)
        {
            // The token is checked first, so an invalid token never reaches the service.
            if (ValidateToken(context).Ok())
            {
                var result = await WebAPI.Instance.SendToService<StatusPayload>(
                    new ServiceRequest()
                    {
                        Type = "status",
                        Content = null
                    });

                // Any failed send is reported as an internal communication failure.
                if (result.Ok())
                {
                    return await Task.FromResult(result.Value.ToHTTP());
                }

                return await Task.FromResult(WebAPI.BuildErrorMessage(SharedErrors.Database.InternalCommunicationFailures));
            }

            return await Task.FromResult(WebAPI.BuildErrorMessage(SharedErrors.Database.WrongCredentials));
        }
    }
}
