using Microsoft.AspNetCore.Http;

namespace Companion.Endpoints
{
    /// <summary>
    /// Defines the type of HTTP endpoint for server routing.
    /// </summary>
    public enum EndpointType
    {
        /// <summary>
        /// HTTP GET method for retrieving resources.
        /// </summary>
        GET,

        /// <summary>
        /// HTTP POST method for creating resources or triggering actions.
        /// </summary>
        POST
    }
}
