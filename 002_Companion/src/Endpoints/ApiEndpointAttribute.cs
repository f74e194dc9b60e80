/*
 * Marks a handler method with its route path and endpoint type. A method can carry at most one.
 */
namespace Companion.Endpoints
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class ApiEndpointAttribute : Attribute
    {
        public string Path { get; }
        public EndpointType Type { get; }

        public ApiEndpointAttribute(string path, EndpointType type) 
        {
            Path = path;
            Type = type;
        }
    }
}
