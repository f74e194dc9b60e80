/*
 * Wraps HttpClient so that callers build an HTTPRequest, send it through HTTPClient.POST, GET or
 * PUT, and get back a Result holding an HTTPResponse. A request holds headers, a relative or
 * absolute URI, and one body: JSON, a raw file, or a multipart form. The client resolves the
 * request's URI against its own base address only at send time, then stamps the URI and method
 * onto the message. Most failures are logged and returned as Error codes instead of being thrown.
 * The caller owns and must dispose both the request and the response.
 */
using Harmony.Grounds;
using Harmony.Grounds.FileSystem;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Harmony.Network
{
    /// <summary>
    /// Owns one HttpRequestMessage. HTTPClient.Send fills in its URI and method, so only headers
    /// and content are set here.
    /// </summary>
    public sealed class HTTPRequest : IDisposable
    {
        // Private attributes
        private readonly HttpRequestMessage m_request;
        /// <summary>
        /// Internal so that HTTPClient can set RequestUri and Method on the same message just
        /// before sending.
        /// </summary>
        internal HttpRequestMessage Request { get { return m_request; } }

        // Public attributes
        public string URI { get; set; } = string.Empty;

        // Main constructor & destructor

        public HTTPRequest()
        {
            m_request = new HttpRequestMessage();
        }

        public void Dispose()
        {
            m_request.Dispose();
        }

        // Main methods

        public Result AddHeaders(params (string, string)[] headers)
        {
            Result result = Error.AAOK;

            // Stops at the first header that fails, and headers added before it stay on the
            // message.
            for(int i = 0; result.Ok() && i < headers.Length; ++i)
            {
                try
                {
                    // Request headers reject content headers such as Content-Type and malformed
                    // values by throwing, which turns into AAERROR_INVALID_PARAM here; put
                    // Content-Type on the content instead.
                    m_request.Headers.Add(headers[i].Item1, headers[i].Item2);
                }
                catch(Exception except)
                {
                    Logger.ERR($"Failure in adding the header [{headers[i].Item1}] = [{headers[i].Item2}] due to exception: {except}");
                    result = Error.AAERROR_INVALID_PARAM;
                }
            }

            return result;
        }


        public void SetContent(JSON content)
        {
            // Replaces any body set earlier. Unlike the object overload this one catches nothing,
            // so a failure in Serialize reaches the caller.
            m_request.Content = new StringContent(content.Serialize(), Encoding.UTF8, "application/json");
        }

        public Result SetContent(object content)
        {
            Result result = Error.AAOK;

            try
            {
                // Serialization errors, such as object cycles, are caught, and any earlier body is
                // then kept.
                m_request.Content = new StringContent(JsonSerializer.Serialize(content), Encoding.UTF8, "application/json");
            }
            catch (Exception except)
            {
                Logger.ERR($"Failure in adding the Json content into the HTTP request due to exception: {except}");
                result = Error.AAERROR_INVALID_PARAM;
            }

            return result;
        }

        public Result SetStreamContent(File target)
        {
            Result result = Error.AAOK;

            // A missing file returns AAERROR_NOT_FOUND and leaves the current body untouched.
            if(target.Exists() == true)
            {
                try
                {
                    // The whole file is read into memory before it is attached.
                    byte[] content = System.IO.File.ReadAllBytes(target.Path);

                    m_request.Content = new ByteArrayContent(content);

                    // Content-Type is valid on content headers, unlike on the request headers used
                    // by AddHeaders.
                    m_request.Content.Headers.Add("Content-Type", "application/octet-stream");
                }
                catch(Exception except)
                {
                    Logger.ERR($"Failure while loading the path [{target.Path}] as a stream content for the HTTP request due to exception: {except}");
                    result = Error.AAERROR_EXCEPTION;
                }
            }
            else
            {
                result = Error.AAERROR_NOT_FOUND;
            }

            return result;
        }

        /// <summary>
        /// Each tuple is (field name, content, file name), and it maps to Add(content, name,
        /// fileName).
        /// </summary>
        public Result SetMultipartFormContent(params (string, HttpContent, string)[] contents)
        {
            Result result = Error.AAOK;

            // If any part fails, this form is not assigned and the request keeps its previous
            // body.
            MultipartFormDataContent multipart = new MultipartFormDataContent();

            try
            {
                for (int i = 0; i < contents.Length; i++)
                {
                    multipart.Add(contents[i].Item2, contents[i].Item1, contents[i].Item3);
                }

                m_request.Content = multipart;
            }
            catch (Exception except)
            {
                Logger.ERR($"Failure in adding the Multipart form into the HTTP request due to exception: {except}");
                result = Error.AAERROR_EXCEPTION;
            }

            return result;
        }
    }

    /// <summary>
    /// Owns the HttpResponseMessage returned by SendAsync, and disposing it releases the response
    /// body.
    /// </summary>
    public sealed class HTTPResponse : IDisposable
    {
        // Private attributes
        private readonly HttpResponseMessage m_response;

        // Public attributes
        public HttpStatusCode StatusCode { get { return m_response.StatusCode; } }

        // Main constructor & destructor
        public HTTPResponse(HttpResponseMessage response)
        {
            m_response = response;
        }

        public void Dispose()
        {
            m_response.Dispose();
        }

        /// <summary>
        /// True if the request was successful, otherwise false
        /// </summary>
        public bool WasSuccessful()
        {
            return m_response.IsSuccessStatusCode;
        }

        // Main methods
        public async Task<Result<T>> ToJson<T>() where T : JSON
        {
            // A non-success status returns AAERROR_NOT_INITIALIZED without reading the body.
            Result<T> result = Error.AAERROR_NOT_INITIALIZED;

            if (WasSuccessful())
            {
                result = JSON.Unserialize<T>(await m_response.Content.ReadAsStringAsync());
            }

            return result;
        }
    }

    /// <summary>
    /// Each instance owns its own HttpClient, and one base address applies to every request sent
    /// through it.
    /// </summary>
    public class HTTPClient: IDisposable
    {
        // Private attributes
        private readonly HttpClient m_client;
        private bool m_disposed;

        // Main constructor & destructor
        public HTTPClient()
        {
            m_client = new HttpClient();

            m_disposed = false;
        }

        /// <summary>
        /// Dispose(false) does nothing, because the only resource is a managed HttpClient that the
        /// finalizer must not touch.
        /// </summary>
        ~HTTPClient()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [Harmony.Grounds.Tools.DisposalMethod]
        protected virtual void Dispose(bool disposing)
        {
            // Non-short-circuit &, but both operands are plain booleans, so it acts as && here.
            if (!m_disposed & disposing)
            {
                m_client.Dispose();

                m_disposed = true;
            }
        }

        // Main methods

        public Result SetBaseURI(string baseURI)
        {
            Result result = Error.AAOK;

            try
            {
                // A relative or malformed string throws UriFormatException. HttpClient also throws
                // once it has sent a request and the base address is changed. Both cases give
                // AAERROR_INVALID_PARAM and keep the old base address.
                m_client.BaseAddress = new Uri(baseURI);
            }
            catch(Exception except) 
            {
                Logger.ERR($"Failure in setting the base URI of the HTTP client due to the following exception: {except}");

                result = Error.AAERROR_INVALID_PARAM;
            }

            return result;
        }

        private async Task<Result<HTTPResponse>> Send(HTTPRequest request, HttpMethod method)
        {
            Result<HTTPResponse> result;

            try
            {
                Uri srvURI; if(m_client.BaseAddress != null) srvURI = new Uri(m_client.BaseAddress, request.URI);
                                else srvURI = new Uri(request.URI);
                
                // The message is mutated in place, and HttpClient refuses to send the same message
                // twice, so a resent HTTPRequest fails with AAERROR_EXCEPTION.
                request.Request.RequestUri = srvURI;
                request.Request.Method = method;

                // Any HTTP status, including 4xx and 5xx, yields an Ok result, so callers must
                // check WasSuccessful.
                result = new HTTPResponse(
                    await m_client.SendAsync(request.Request)
                    );
            }
            catch(Exception except)
            {
                string uri = string.Empty; if (m_client.BaseAddress != null) uri += m_client.BaseAddress?.ToString();
                                         if (request.Request.RequestUri != null) uri += request.Request.RequestUri?.ToString();

                Logger.ERR($"Failure while sending the HTTP request to [{uri}] due to the following exception: {except}");

                result = Error.AAERROR_EXCEPTION;
            }

            return result;
        }

        public async Task<Result<HTTPResponse>> POST(HTTPRequest request)
        {
            return await Send(request, HttpMethod.Post);
        }

        public async Task<Result<HTTPResponse>> GET(HTTPRequest request)
        {
            return await Send(request, HttpMethod.Get);
        }

        public async Task<Result<HTTPResponse>> PUT(HTTPRequest request)
        {
            return await Send(request, HttpMethod.Put);
        }
    }
}
