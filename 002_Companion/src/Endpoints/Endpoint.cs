/*
 * Static helpers for API handler classes: reading the request body, a header or a typed route
 * value, and checking the access and secret key headers with SecretManager.
 */
using System.Security.Authentication;

using Microsoft.AspNetCore.Http;

using Harmony.Grounds;
using System.ComponentModel.DataAnnotations;

namespace Companion.Endpoints
{
    public abstract class Endpoint
    {
        protected static async Task<string?> ReadBody(HttpContext context)
        {
            var body = string.Empty;

            // Disposing the reader also disposes the request body stream, so a request's body can
            // be read this way only once.
            using (var reader = new System.IO.StreamReader(context.Request.Body))
                body = await reader.ReadToEndAsync();

            return body;
        }

        protected static Result<string> ReadHeader(HttpContext context, string header)
        {
            Result<string> result = Error.AAERROR_NOT_FOUND;
            if (context.Request.Headers.TryGetValue(header, out var value))
            {
                result = value.ToString();
            }

            return result;
        }

        protected static Result<_> ValidateToken(HttpContext context)
        {
            var result = default(Result<_>);
            // Any failure reaches the caller as AAERROR_INVALID_PARAM, whatever the underlying
            // error was.
            Result<_> outcome = Error.AAERROR_INVALID_PARAM;

            var access = string.Empty;
            var secret = string.Empty;
            // The three checks run left to right and stop at the first false. The secret header is
            // not read if the access header check fails.
            if (ReadHeader(context, "x-access-key").TryUnpack(ref access, ref result) &&
                ReadHeader(context, "x-secret-key").TryUnpack(ref secret, ref result) &&
                (result = SecretManager.Instance.CheckIsAuthorized(access, secret)).Ok()) 
            {
                outcome = Error.AAOK;
            }
            else
            {
                Logger.ERR($"Failure while validating the incoming request's authentication tokens: {result}");
            }

            return outcome;
        }

        protected static Result<T> GetEndpointValue<T>(HttpContext context, string valueName) 
        {
            Result<T> result = Error.AAERROR_NOT_FOUND;

            object? value;
            // No conversion is made: a value held as a string is not found when asked for as int.
            if (context.Request.RouteValues.TryGetValue(valueName, out value) && 
                value is not null && value is T)
            {
                result = (T)value;
            }

            return result;
        }
    }
}
