/*
 * Holds a fixed set of error responses, each pairing a numeric code with a message and a details
 * string. Each property builds a new Error every time it is read, so a caller that changes the
 * returned object does not affect later reads. The codes used are 400 for two entries, 403 for one
 * and 500 for three.
 */
using System.Text.Json;

namespace Companion.SharedErrors;

public static class Database
{
    public static Error InvalidMethodName =>
        new()
        {
            Code = 400,
            Message = "Failure in parsing the Sample List. Invalid method name",
            Details = "The Sample List could not be parsed due to an invalid name."
        };

    public static Error MasslynxNotRunning =>
        new()
        {
            Code = 400,
            Message = "Failure in communication with MassLynx. MassLynx application is currently not running",
            Details = "Communication with MassLynx failed because the application is not running."
        };

    public static Error WrongCredentials =>
        new()
        {
            Code = 403,
            Message = "Invalid credentials sent to the Web API. The credentials in use in ZaldaLor have been rejected by the Web API",
            Details = "The MassLynx Web API rejected the credentials provided by ZaldaLor."
        };

    public static Error SampleAnalysisFailed =>
        new()
        {
            Code = 500,
            Message = "Failure in starting the sample Analysis",
            Details = "The sample analysis could not be started."
        };

    public static Error InternalCommunicationFailures =>
        new()
        {
            Code = 500,
            Message = "Internal communication failure. The Web API and its backend service failed to communicate",
            Details = "Internal communication between the MassLynx Web API and its backend service failed. Please, restart the MassLynx Web API."
        };

    public static Error BadRequest =>
        new()
        {
            Code = 500,
            Message = "Invalid request. The Web API received an invalid request or parameters",
            Details = "The MassLynx Web API received an invalid request or incorrect parameters."
        };


}
