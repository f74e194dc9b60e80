/*
 * Hosts the HTTP front end and relays requests to a backend worker over a named pipe. WebAPI is a
 * lazily created singleton that reads its IP, Port and SSL settings from the application registry.
 * On Start it builds a Kestrel app, maps every public static method marked with
 * ApiEndpointAttribute as a GET or POST route, and begins listening in the background.
 * SendToService sends a serialized ServiceRequest through the pipe and wraps the reply text in
 * ServiceReply<T>. ServiceReply holds either typed data or an Error and converts itself into an
 * ASP.NET result. Stop tears the app down and allows a later Start.
 */
using Harmony.Grounds;
using Harmony.Grounds.Tools;
using Harmony.Network;
using Companion.Endpoints;
using Companion.SharedErrors;
using Companion.SharedPayloads;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

using Error = Companion.SharedErrors.Error;


namespace Companion
{
    //==========================================================================

    public sealed class ServiceReply<T> where T : Harmony.Grounds.JSON
    {
        //----------------------------------------------------------------------

        private T? m_data;
        /// <summary>
        /// At most one of m_data and m_error is set. When neither is set, ToHTTP answers with a
        /// bad-request problem.
        /// </summary>
        private Error? m_error;

        //----------------------------------------------------------------------

        internal ServiceReply(string reply)
        {
            m_data = null;
            m_error = null;

            // First tries to parse the reply as T, then as an Error body. If both fail, it records
            // a generic 500, so after this constructor exactly one field is set.
            JSON.Unserialize<T>(reply).Match(
                data => { m_data = data; return new _(); },
                err => { JSON.Unserialize<Error>(reply).Match(
                            error => m_error = error,
                            err => m_error = Error.InternalError()
                         ); return new _(); });
        }

        //----------------------------------------------------------------------

        internal ServiceReply(T reply)
        {
            m_data = null;
            m_error = null;

            // When T is Error, a non-200 code goes to m_error, which makes WasSuccessful false. A
            // 200 Error counts as data.
            if (reply is Error failure && failure.Code != 200)
            {
                m_error = failure;
            }
            else m_data = reply;
        }

        //----------------------------------------------------------------------
        // API
        //----------------------------------------------------------------------

        public Result<T> GetData()
        {
            // Not-found result when the reply held an error instead of data.
            Result<T> ret = Harmony.Grounds.Error.AAERROR_NOT_FOUND;

            if (m_data is not null)
            {
                ret = m_data;
            }

            return ret;
        }

        //----------------------------------------------------------------------

        public Result<Error> GetError()
        {
            Result<Error> ret = Harmony.Grounds.Error.AAERROR_NOT_FOUND;

            if (m_error is not null)
            {
                ret = m_error;
            }

            return ret;
        }

        //----------------------------------------------------------------------

        public IResult ToHTTP()
        {
            IResult ret;

            if (m_data is not null)
            {
                // Reached when T is Error and the error was parsed from reply text, or when it was
                // a 200 built directly. Its code decides between OK and a problem response.
                if (m_data is Error simpleResp)
                {
                    if (simpleResp.Code == 200)     // 200 is not really an error
                    {
                        ret = Results.Ok();
                    }
                    else
                    {
                        // The problem arguments are: detail, no instance, status code, title.
                        ret = Results.Problem(simpleResp.Details, null, simpleResp.Code, simpleResp.Message);
                    }
                }
                else
                {
                    // Serializes the data object as the JSON body with status 200.
                    ret = Results.Json(m_data);
                }
            }
            else if (m_error is not null)
            {
                ret = Results.Problem(m_error.Details, null, m_error.Code, m_error.Message);
            }
            else
            {
                // Only reachable through the direct constructor given a null reply, because the
                // string constructor always sets one field.
                ret = WebAPI.BuildErrorMessage(Database.BadRequest);
            }

            return ret;
        }

        //----------------------------------------------------------------------

        public bool WasSuccessful()
        {
            // Also true for a 200 Error, and for a non-200 Error parsed from text when T is Error.
            return m_data is not null;
        }
    }

    //==========================================================================

    public class WebAPI : IDisposable
    {
        //----------------------------------------------------------------------

        public static WebAPI Instance => m_instance.Value;

        //----------------------------------------------------------------------

        public string URI => m_URI;

        //----------------------------------------------------------------------

        // Declaring this member in such funct,on enables lazy instantiation of "WebAPI"
        private static readonly SingletonInstance<WebAPI> m_instance = new SingletonInstance<WebAPI>(() => new WebAPI());
        /// <summary>
        /// Null while stopped. Start and Stop use it as the running flag.
        /// </summary>
        private WebApplication? m_webAPI;
        /// <summary>
        /// Replaced after each Stop, because a cancelled source cannot be reset.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;
        private readonly PipeClient m_ipcClient;
        private readonly Factory m_factory;
        /// <summary>
        /// The URI advertised to clients, built from the configured IP.
        /// </summary>
        private string m_URI;
        /// <summary>
        /// The address actually bound, always on all interfaces.
        /// </summary>
        private string m_boundURI;
        /// <summary>
        /// Passed as the second argument of the pipe client's Start on the next exchange.
        /// </summary>
        private bool m_lastExchangeFailed;

        //----------------------------------------------------------------------

        private WebAPI()
        {
            m_webAPI = null;
            m_cancellationToken = new CancellationTokenSource();
            m_lastExchangeFailed = false;

            m_factory = new Factory();
            // Every IIPCClient request resolves to the named-pipe client, because the predicate
            // accepts every case.
            m_factory.RegisterImplementation<IIPCClient, NamedPipeClient>(_ => true);
            m_ipcClient = new PipeClient(m_factory, "companion-worker");

            // Registry values override the defaults. Port is kept as a string here and parsed only
            // in Start.
            string ip = ApplicationRegistry.Instance.Read<string>("IP").UnpackOr("0.0.0.0");
            string port = ApplicationRegistry.Instance.Read<string>("Port").UnpackOr("5000");
            // Any non-empty SSL value selects https here, before any certificate is looked up.
            // Start switches both URIs back to http if none is found.
            if (!string.IsNullOrEmpty(ApplicationRegistry.Instance.Read<string>("SSL").UnpackOr(string.Empty)))
            {
                m_URI = $"https://{ip}:{port}";
                m_boundURI = $"https://0.0.0.0:{port}";
            }
            else {
                m_URI = $"http://{ip}:{port}";
                m_boundURI = $"http://0.0.0.0:{port}";
            }
        }

        //----------------------------------------------------------------------

        public virtual void Dispose()
        {
            if (m_webAPI is not null)
            {
                // Blocks until the asynchronous stop has completed.
                Stop().Wait();
            }

            m_cancellationToken.Dispose();
            m_factory.Dispose();
            m_ipcClient.Dispose();
            m_instance.Dispose();
        }

        //----------------------------------------------------------------------
        // API
        //----------------------------------------------------------------------

        public void Start()
        {
            // Calling Start while the app is already built does nothing.
            if (m_webAPI is null)
            {
                var builder = WebApplication.CreateBuilder();

                // Configure the server to use SSL/TLS if this was setup by the user
                builder.WebHost.ConfigureKestrel(options => {
                    // Stays on plain HTTP unless a certificate is bound below, including when the
                    // lookup throws.
                    bool isHttp = true;

                    int port;
                    string SSLSubject = ApplicationRegistry.Instance.Read<string>("SSL").UnpackOr(string.Empty);

                    // A non-numeric port falls back to 5000 for the listener, while the URIs built
                    // in the constructor still hold the unparsed text.
                    if (!int.TryParse(ApplicationRegistry.Instance.Read<string>("Port").UnpackOr("5000"), out port))
                    {
                        Logger.WRN("Critical failure while converting the setup port into a valid integer, this should never happen");
                        port = 5000;
                    }

                    if (!string.IsNullOrEmpty(SSLSubject))
                    {
                        try
                        {
                            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                            {
                                store.Open(OpenFlags.ReadOnly);
                                // validOnly false also accepts expired or untrusted certificates.
                                // Among those whose subject matches, the one with the latest
                                // NotBefore is chosen.
                                var certificate = store.Certificates.Find(X509FindType.FindBySubjectName, SSLSubject, validOnly: false)
                                                        .OfType<X509Certificate2>()
                                                        .OrderByDescending(entry => entry.NotBefore)
                                                        .FirstOrDefault();

                                if (certificate is not null)
                                {
                                    // Binds TLS on the port for all addresses.
                                    options.ListenAnyIP(port, listenOptions => { listenOptions.UseHttps(certificate); });
                                    isHttp = false;
                                    Logger.INF($"Kestrel server will run on port [{port}] using SSL");
                                }
                                else
                                {
                                    Logger.ERR($"Failure in finding a valid SSL certificate in the Windows Certificate Store LocalMachine\\My with subject [{SSLSubject}]");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.ERR($"Critical failure during Kestrel SSL setup: {ex}");
                        }
                    }
                    else {
                        Logger.WRN($"Kestrel server will bootstrap using unsecure HTTP communications due to no SSL certificate being setup for the application");
                    }

                    // Rewrites the scheme chosen in the constructor so that the advertised and
                    // bound URIs match the plain HTTP listener.
                    if (isHttp) {
                        m_boundURI = m_boundURI.Replace("https", "http");
                        m_URI = m_URI.Replace("https", "http");
                        options.ListenAnyIP(port);
                    }
                });

                m_webAPI = builder.Build();
                m_webAPI.Urls.Add(m_boundURI);

                // Iterate over the methods with the ApiEndpointAttribute : each endpoints should be registered
                // along with its HTTP verb type (GET/POST/...)
                foreach (var method in Assembly.GetExecutingAssembly().GetTypes()
                                               .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                                               .Where(method => method.GetCustomAttributes<ApiEndpointAttribute>() is not null))
                {
                    // Only the first attribute is used. The method must match Func<HttpContext,
                    // Task<IResult>> exactly, or CreateDelegate throws and Start fails.
                    var attribute = method.GetCustomAttribute<ApiEndpointAttribute>();
                    if (attribute is not null)
                    {
                        switch (attribute.Type)
                        {
                            case EndpointType.GET:
                                m_webAPI.MapGet(attribute.Path, (Func<HttpContext, Task<IResult>>)Delegate.CreateDelegate(typeof(Func<HttpContext, Task<IResult>>), method));
                                break;
                            case EndpointType.POST:
                                m_webAPI.MapPost(attribute.Path, (Func<HttpContext, Task<IResult>>)Delegate.CreateDelegate(typeof(Func<HttpContext, Task<IResult>>), method));
                                break;
                            default:
                                // Any other verb is logged and its method is not mapped.
                                Logger.WRN($"Unexpected endpoint type [{attribute.Type}] will be ignored");
                                break;
                        }
                    }
                }

                // Listening starts without being awaited, so Start returns before the server is up
                // and does not see startup exceptions.
                Task.Run(() => { m_webAPI.StartAsync(m_cancellationToken.Token); });
            }
        }

        //----------------------------------------------------------------------

        [DisposalMethod]
        public async Task Stop()
        {
            if (m_webAPI is not null)
            {
                // Cancels first so that a start still in progress observes it, then stops and
                // disposes the host.
                await m_cancellationToken.CancelAsync();
                await m_webAPI.StopAsync();
                await m_webAPI.DisposeAsync();
                m_webAPI = null;
                // A later Start runs under a token not yet cancelled
                m_cancellationToken.Dispose();
                m_cancellationToken = new CancellationTokenSource();
            }
        }

        //----------------------------------------------------------------------

        public async Task<Result<ServiceReply<T>>> SendToService<T>(ServiceRequest request) where T : JSON
        {
            // Returned when the pipe client fails to start.
            Result<ServiceReply<T>> ret = Harmony.Grounds.Error.AAERROR_NOT_INITIALIZED;

            // First, verify that the Pipe client is in working order and start it if needed
            if (m_ipcClient.Start(5000, m_lastExchangeFailed).Ok())
            {
                // Then, try to send the request. Note that the content of the request here is "(json)object". Since
                // the incoming packet was a correctly formatted Service Request, the 'Content' should always be a JSON
                // implementation. We ensure this by passing "JSON" to the generated ServiceReply<>
                Result<string> network = await m_ipcClient.SendRecv(request.Serialize(), 5000);
                // Only transport failures take the other branch. A reply the service marks as
                // failed is still Ok here and carries its error inside ServiceReply.
                if (network.Ok())
                {
                    ret = new ServiceReply<T>(network.Value);
                }
                else
                {
                    ret = network.Error;
                }
            }

            // Track if the last exchange went through properly in order to report it to the client
            if (ret.Err())
            {
                Logger.ERR($"Failure while exchanging payload with the service: {ret}");
            }
            // Every call overwrites the flag, so one successful exchange clears an earlier
            // failure.
            m_lastExchangeFailed = ret.Err();

            return ret;
        }

        //----------------------------------------------------------------------

        public static IResult BuildErrorMessage(int code, string message, string details)
        {
            // Routing through ServiceReply gives these errors the same conversion as service
            // replies, so a code of 200 yields a plain OK.
            return new ServiceReply<Error>(new Error
            {
                Code = code,
                Message = message,
                Details = details
            }).ToHTTP();
        }

        //----------------------------------------------------------------------

        public static IResult BuildErrorMessage(Error error)
        {
            // Any code other than 200 becomes a problem response with this error's status, title
            // and detail.
            return new ServiceReply<Error>(error).ToHTTP();
        }
    }
}
