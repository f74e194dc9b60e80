/*
 * Defines the JSON error body passed between the web layer and the backend service, together with
 * ready-made instances. Error carries an HTTP-style Code with a Message and Details, and
 * ServiceReply treats a Code of 200 as success rather than failure. Success, BadParameters and
 * InternalError build the generic 200, 400 and 500 cases. Database exposes fixed application-level
 * failures through getters that build a new instance on every access, so changing one never
 * affects another caller.
 */
using Harmony.Grounds;

namespace Companion.SharedErrors
{
    //==========================================================================

    public class Error : JSON
    {
        //----------------------------------------------------------------------

        public required string Message { get; set; }
        /// <summary>
        /// ServiceReply.ToHTTP passes this value as the HTTP status of the problem response.
        /// </summary>
        public required int Code { get; set; }
        /// <summary>
        /// Becomes the problem detail text, while Message becomes its title.
        /// </summary>
        public required string Details { get; set; }

        //----------------------------------------------------------------------

        public static Error Success()
        {
            // Code 200 marks success. ServiceReply stores such an Error as data, and ToHTTP turns
            // it into an empty 200 OK.
            return new Error { Message = string.Empty, Code = 200, Details = string.Empty };
        }

        //----------------------------------------------------------------------

        public static Error BadParameters(string details = "")
        {
            // details defaults to an empty string, which gives a problem response with blank
            // detail text.
            return new Error { Message = "Wrong parameters sent to the endpoint.", Code = 400,  Details = details };
        }

        //----------------------------------------------------------------------

        public static Error InternalError(string details = "")
        {
            // The message is the same for every internal failure, so only the caller's details
            // tell the causes apart.
            return new Error { Message = "Internal failure of the MassLynx Web API.", Code = 500, Details = details };
        }
    }

    //==========================================================================
    // This class defines various errors tied to business/application logic but that must be known by the client
    public static class Database
    {
        //----------------------------------------------------------------------

        public static Error InvalidMethodName => new Error
        {
            Code = 400,
            Message = "Failure in parsing the Sample List. Invalid method name",
            Details = "The Sample List could not be parsed due to an invalid name."
        };

        //----------------------------------------------------------------------

        public static Error MasslynxNotRunning => new Error
        {
            Code = 400,
            Message = "Failure in communication with MassLynx. MassLynx application is currently not running",
            Details = "Communication with MassLynx failed because the application is not running."
        };

        //----------------------------------------------------------------------

        public static Error WrongCredentials => new Error
        {
            Code = 403,
            Message = "Invalid credentials sent to the Web API. The credentials in use in ZaldaLor have been rejected by the Web API",
            Details = "The MassLynx Web API rejected the credentials provided by ZaldaLor."
        };

        //----------------------------------------------------------------------

        public static Error SampleAnalysisFailed => new Error
        {
            Code = 500,
            Message = "Failure in starting the sample Analysis",
            Details = $"The sample analysis could not be started."
        };

        //----------------------------------------------------------------------

        public static Error InternalCommunicationFailures => new Error
        {
            Code = 500,
            Message = "Internal communication failure. The Web API and its backend service failed to communicate",
            Details = "Internal communication between the MassLynx Web API and its backend service failed. Please, restart the MassLynx Web API."
        };

        //----------------------------------------------------------------------

        public static Error BadRequest => new Error
        {
            Code = 400,
            Message = "Invalid request. The Web API received an invalid request or parameters",
            Details = "The MassLynx Web API received an invalid request or incorrect parameters."
        };
    }
}
