/*
 * Serves the instrument endpoints. Each handler first checks the request token, then either
 * restarts the acquisition programs or forwards a typed request to the service application through
 * WebAPI and turns the reply into an HTTP result. RestartAutolynx is the shared step behind the
 * restart, status and analyze handlers: it stops AutoLynx if it is running, makes its registry
 * settings match fixed defaults derived from the shared folder, then starts it from the configured
 * MassLynx folder. GetRegistrySID supplies the SID of the current Windows user, which the status,
 * results and analyze requests carry to the service.
 */
using Harmony.Grounds;
using Harmony.Grounds.FileSystem;
using Harmony.Grounds.OS;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;


using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Companion.SharedPayloads;

namespace Companion.Endpoints {
    public class Masslynx : Endpoint {
        /// <summary>
        /// Returns the SID string of the identity the process runs as; on other systems the owner's
        /// user ID stands for it. The result stays AAERROR_NOT_FOUND when the identity has no user SID. An
        /// exception while reading it is logged and reported as AAERROR_EXCEPTION. The analyze
        /// handler requires a SID, while the status and results handlers fall back to an empty
        /// string.
        /// </summary>
        static Result<string> GetRegistrySID() {
            Result<string> ret = Error.AAERROR_NOT_FOUND;
            if (OperatingSystem.IsWindows()) {
                try {
                    SecurityIdentifier? sid = WindowsIdentity.GetCurrent().User;
                    if (sid != null) {
                        ret = sid.Value;
                    }
                } catch (Exception e) {
                    Logger.ERR($"Critical failure while loading the user's SID for registry access: {e}");
                    ret = Error.AAERROR_EXCEPTION;
                }
            } else {
                ret = Processes.GetProcessOwnerID(System.Diagnostics.Process.GetCurrentProcess().ProcessName);
            }
            return ret;
        }

        static Result<_> RestartAutolynx() {
            Result<_> ret = Error.AAOK;
            // AutoLynx is stopped first, so the registry values below are written while it is not
            // running and the start at the end runs with the values just written. If the stop
            // fails, nothing else happens and its error is returned.
            if(Processes.IsRunning("AutoLynx")) {
                ret = Processes.Stop("AutoLynx", 1000);
            }
            if(ret.Ok()) {
                using(Registry reg = new Registry(@"SOFTWARE\Micromass\AutoLynx\Settings")) {
                    // Create must succeed before any read or write. On failure the whole settings
                    // step is skipped, and the error is returned without starting AutoLynx.
                    if((ret = reg.Create()).Ok()) {
                        Folder share = ApplicationRegistry.GetSharedFolder();
                        string semaphoreFolder, queueFolder;
                        // With a shared folder, both the queue folder and the semaphore files
                        // point at it, with forward slashes turned into backslashes. Without one,
                        // the queue is the current folder and the semaphore files go to the drive
                        // root: QueueDir becomes ".", AbortFile "C:\abort.sem" and StatusFile
                        // "C:\sampling.sem".
                        if (share.Exists()) {
                            semaphoreFolder = share.Path.Replace('/', '\\');
                            queueFolder = semaphoreFolder;
                        } else {
                            semaphoreFolder = @"C:\";
                            queueFolder = ".";
                        }
                        // Collapses each doubled backslash into one, so "C:\\Lab" becomes
                        // "C:\Lab".
                        semaphoreFolder = semaphoreFolder.Replace(@"\\", @"\");
                        queueFolder = queueFolder.Replace(@"\\", @"\");
                        // Expected string values; FailedDir and ProcessedDir are given as relative
                        // paths.
                        Dictionary<string, string> defaultsString = new Dictionary<string, string> {
                            { "QueueDir", queueFolder },
                            { "Filters", "*.csv" },
                            { "FailedDir", @".\Failed" },
                            { "ProcessedDir", @".\Processed" },
                            { "AbortFile", semaphoreFolder + "abort.sem" },
                            { "StatusFile", semaphoreFolder + "sampling.sem" }
                        };

                        Dictionary<string, int> defaultsInteger = new Dictionary<string, int> {
                            { "Acquire", 1 },
                            { "Process", 1 },
                            { "WaitBeforeSubmit", 5 }
                        };

                        // string[]
                        for(int index = 0; ret.Ok() && index < defaultsString.Count; index ++) {
                            string readValue = string.Empty;
                            // TryUnpack overwrites ret with the read outcome, so a read failure
                            // other than a missing value ends the loop. A missing or differing
                            // value is logged and rewritten, and a successful write sets ret back
                            // to OK so the next key is checked. For example, if QueueDir reads
                            // "D:\Old" while "." is expected, a warning is logged and "." is
                            // written.
                            reg.Read<string>(defaultsString.ElementAt(index).Key).TryUnpack(out readValue, out ret);
                            if ((ret.Error == Error.AAERROR_NOT_FOUND) || (ret.Ok() && (readValue != defaultsString.ElementAt(index).Value))) {
                                Logger.WRN($"Settings for AutoLynx [{defaultsString.ElementAt(index).Key}] is [{readValue}] vs. expected [{defaultsString.ElementAt(index).Value}]");
                                ret = reg.Write(defaultsString.ElementAt(index).Key, defaultsString.ElementAt(index).Value);
                            }
                        }
                        // int[]
                        for(int index = 0; ret.Ok() && index < defaultsInteger.Count; index ++) {
                            int readValue = 0;
                            // Same check for the integer settings; it runs only if every string
                            // setting left ret OK.
                            reg.Read<int>(defaultsInteger.ElementAt(index).Key).TryUnpack(out readValue, out ret);
                            if ((ret.Error == Error.AAERROR_NOT_FOUND) || (ret.Ok() && (readValue != defaultsInteger.ElementAt(index).Value))) {
                                Logger.WRN($"Settings for AutoLynx [{defaultsInteger.ElementAt(index).Key}] is [{readValue}] vs. expected [{defaultsInteger.ElementAt(index).Value}]");
                                ret = reg.Write(defaultsInteger.ElementAt(index).Key, defaultsInteger.ElementAt(index).Value);
                            }
                        }

                        // ret here holds the first read or write failure, since both loops stop on
                        // it.
                        if (ret.Err()) {
                            Logger.ERR($"Failure while setting up the registry key for AutoLynx: {ret}");
                        }
                    } else {
                        Logger.ERR($"Failure while opening the registry key for the current user: {ret}");
                    }
                }
                // AutoLynx is started only once its settings are in place. The path is the
                // MassLynx folder from the application registry plus "\AutoLynx.exe", and the
                // folder is also passed to Start. A missing folder value becomes an empty string,
                // which gives "\AutoLynx.exe".
                if (ret.Ok()) {
                    string folder = ApplicationRegistry.Instance.Read<string>("MasslynxFolder").UnpackOr(string.Empty);
                    ret = Processes.Start(folder + @"\AutoLynx.exe", folder);
                }
            } else {
                Logger.ERR($"Failure in stopping AutoLynx: {ret}");
            }
            return ret;
        }

        /// <summary>
        /// Handles a restart request whose JSON body names the target. "autolynx" goes through
        /// RestartAutolynx, while "masslynx" reads the folder and executable name from the
        /// application registry. A bad token gives 403; a parse failure, an unknown target or a
        /// failed restart gives 400.
        /// </summary>
        [ApiEndpoint("/api/masslynx/restart", EndpointType.POST)]
        public static async Task<IResult> RestartEndpoint(HttpContext context) {
            if (ValidateToken(context).Ok()) {
                Result<RestartPayload?> request = JSON.Unserialize<RestartPayload?>(await ReadBody(context));
                if (request.Ok()) {
                    if (request.Value!.Target == "autolynx") {
                        Result<_> restarted = RestartAutolynx();
                        if (restarted.Ok()) {
                            return Results.Ok();
                        } else {
                            Logger.ERR($"Failure while restarting AutoLynx: {restarted}");
                            return Results.BadRequest();
                        }
                    } else if (request.Value!.Target == "masslynx") {
                        Result<_> restarted = default;
                        Dictionary<string, string> processData = new Dictionary<string, string>();
                        // Both keys must be read. If either read fails, restarted keeps that error
                        // and the reply is 400.
                        if (ApplicationRegistry.Instance.ReadMultiple<string>(["MasslynxFolder", "MasslynxExecutableName"]).TryUnpack(out processData, out restarted)) {
                            // For MassLynx, a running process is stopped first, then it is started
                            // from folder + "\" + name + ".exe" with an empty second argument. A
                            // failed stop keeps its error and starts nothing.
                            if (Processes.IsRunning(processData["MasslynxExecutableName"])) {
                                restarted = Processes.Stop(processData["MasslynxExecutableName"], 1000);
                            }
                            if (restarted.Ok()) {
                                restarted = Processes.Start(processData["MasslynxFolder"] + @"\" + processData["MasslynxExecutableName"] + ".exe", string.Empty);
                            }
                        }
                        if (restarted.Ok()) {
                            return Results.Ok();
                        } else {
                            Logger.ERR($"Failure while restarting MassLynx: {restarted}");
                            return Results.BadRequest();
                        }
                    } else {
                        Logger.ERR($"Unknown target [{request.Value.Target}] for 'masslynx/restart' endpoint");
                        return Results.BadRequest();
                    }
                } else {
                    Logger.ERR($"Wrong body request for endpoint 'masslynx/restart', parsing failed: {request}");
                    return Results.BadRequest();
                }
            } else {
                Logger.ERR($"Invalid token provided to the 'masslynx/status' request");
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
        }

        /// <summary>
        /// Forwards a "masslynx.status" request for the deviceID route value to the service, with
        /// the SID or an empty string as its content. A reply is turned into HTTP by ToHTTP. A
        /// failed exchange maps to InternalCommunicationFailures, a missing deviceID to BadRequest
        /// and a bad token to WrongCredentials.
        /// </summary>
        [ApiEndpoint("/api/masslynx/{deviceID}/status", EndpointType.GET)]
        public static async Task<IResult> MasslynxStatusEndpoint(HttpContext context) {
            if (ValidateToken(context).Ok()) {
                // The status request is sent whatever this restart returns.
                if (!Processes.IsRunning("AutoLynx")) {
                    RestartAutolynx();
                }
                string deviceID = string.Empty;
                Result<_> result;
                if (GetEndpointValue<string>(context, "deviceID").TryUnpack(out deviceID, out result)) {
                    Result<ServiceReply<MasslynxStatusPayload?>> status =
                    await (WebAPI.Instance.SendToService<MasslynxStatusPayload?>(new ServiceRequest() {
                        Type = "masslynx.status",
                        DeviceId = deviceID,
                        Content = GetRegistrySID().UnpackOr(string.Empty)
                    }));
                    return (status.Ok()) ? status.Value.ToHTTP() : WebAPI.BuildErrorMessage(SharedErrors.Database.InternalCommunicationFailures);
                } else {
                    Logger.ERR($"Failure while retrieving the deviceID from the 'masslynx/status' request: {result}");
                    return WebAPI.BuildErrorMessage(SharedErrors.Database.BadRequest);
                }
            } else {
                Logger.ERR($"Invalid token provided to the 'masslynx/status' request");
                return WebAPI.BuildErrorMessage(SharedErrors.Database.WrongCredentials);
            }
        }

        /// <summary>
        /// Parses the body as a results request, stamps it with the current SID (empty when none is
        /// found) and forwards it as "masslynx.results". A bad token gives 403; an unparsable body
        /// or a failed exchange gives 400.
        /// </summary>
        [ApiEndpoint("/api/masslynx/results", EndpointType.POST)]
        public static async Task<IResult> MasslynxResultsEndpoint(HttpContext context) {
            IResult ret;
            if (ValidateToken(context).Ok()) {
                string payload = await ReadBody(context);
                Result<MasslynxResultsRequest?> request = JSON.Unserialize<MasslynxResultsRequest?>(payload);

                if (request.Ok()) {
                    request.Value!.SID = GetRegistrySID().UnpackOr(string.Empty);
                    Result<ServiceReply<MasslynxResults>> results =
                        await (WebAPI.Instance.SendToService<MasslynxResults>(new ServiceRequest() {
                            Type = "masslynx.results",
                            Content = request.Value
                        }));
                    ret = (results.Ok()) ? results.Value.ToHTTP() : Results.BadRequest();
                } else {
                    Logger.ERR($"Failure in parsing the incoming request for the masslynx/results endpoint: {request}");
                    ret = Results.BadRequest();
                }
            } else {
                Logger.ERR($"Invalid token provided to the 'masslynx/results' request");
                ret = Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            // ret is already computed; Task.FromResult only wraps it for the async return.
            return await Task.FromResult(ret);
        }

        /// <summary>
        /// Runs the analyze flow in this order: token check, AutoLynx restart with settings
        /// refresh, SID and deviceID lookup, file name check from the Content-Disposition header,
        /// then forwarding the raw CSV body as "masslynx.analyze". Each failed step returns its own
        /// error message: WrongCredentials, MasslynxNotRunning, BadRequest, InvalidMethodName or
        /// InternalCommunicationFailures.
        /// </summary>
        [ApiEndpoint("/api/masslynx/{deviceID}/analyze", EndpointType.POST)]
        public static async Task<IResult> MasslynxAnalyzeEndpoint(HttpContext context) {
            Logger.DBG($"A new analyze request has been received");
            if (ValidateToken(context).Ok()) {
                Result<_> restarted = RestartAutolynx();
                if (restarted.Ok()) {
                    string sid = string.Empty;
                    string deviceID = string.Empty;
                    // Both lookups write their error into restarted, so the log below reports
                    // whichever one failed. The deviceID is read only when a SID was found, so
                    // without a SID the request ends here.
                    if (GetRegistrySID().TryUnpack(out sid, out restarted)
                        && GetEndpointValue<string>(context, "deviceID").TryUnpack(out deviceID, out restarted)) { 
                            // A missing header passes its error through, and a malformed header
                            // or one without a filename parameter yields AAERROR_NOT_FOUND.
                            Result<string> checkFileName = ReadHeader(context, HeaderNames.ContentDisposition).Match(content => {
                            Result<string> fileName = Error.AAERROR_NOT_FOUND;
                            if (ContentDispositionHeaderValue.TryParse(content, out ContentDispositionHeaderValue? header) && header.FileName.HasValue) {
                                fileName = header.FileName.Value;
                            }
                            return fileName;
                        }, error => error);
                        // The pattern is not anchored, so it can match anywhere in the name. For
                        // example, "12_34_run-zaldalor-samples-masslynx.csv" matches, with "12_34"
                        // in the first group. The one-second timeout bounds how long the match may
                        // run.
                        string pattern = @"(\d+_\d+)_(.*)?-zaldalor-samples-masslynx.csv";
                        if (checkFileName.Ok() && Regex.IsMatch(checkFileName.Value, pattern, RegexOptions.None, TimeSpan.FromSeconds(1))) {
                            // The file name is kept as sent, and the body is read as text only
                            // after the name is accepted.
                            MasslynxAnalyzeRequest request = new MasslynxAnalyzeRequest() {
                                Name = checkFileName.Value,
                                Samples = await ReadBody(context)
                            };
                            request.SID = sid;
                            Result<ServiceReply<SharedErrors.Error>> analyzed =
                                await (WebAPI.Instance.SendToService<SharedErrors.Error>(new ServiceRequest() {
                                    Type = "masslynx.analyze",
                                    DeviceId = deviceID,
                                    Content = request
                                }));
                            // analyzed only tells whether the exchange worked; the service's own
                            // SharedErrors.Error reply goes back through ToHTTP.
                            if (analyzed.Ok()) {
                                return analyzed.Value.ToHTTP();
                            } else {
                                Logger.ERR($"Failure while communicating with the service application: {analyzed}");
                                return WebAPI.BuildErrorMessage(SharedErrors.Database.InternalCommunicationFailures);
                            }
                        } else {
                            // A missing name and a malformed one are both answered with
                            // InvalidMethodName; only the log tells them apart.
                            if (checkFileName.Err()) {
                                Logger.ERR($"Failure in loading the target filename of the csv file: [{checkFileName}]");
                            } else {
                                Logger.ERR($"Failure in loading the target filename of the csv file, it doesn't follow the expected format: [{checkFileName.Value}]");
                            }
                            return WebAPI.BuildErrorMessage(SharedErrors.Database.InvalidMethodName);
                        }
                    } else {
                        Logger.ERR($"Failure while retrieving the WebAPI's SID / the deviceID making impossible to trigger a sample analysis: {restarted}");
                        return WebAPI.BuildErrorMessage(SharedErrors.Database.BadRequest);
                    }
                } else {
                    Logger.ERR($"Failure while restarting AutoLynx: {restarted}");
                    return WebAPI.BuildErrorMessage(SharedErrors.Database.MasslynxNotRunning);
                }
            } else {
                Logger.ERR($"Invalid token provided to the 'masslynx/analyze' request");
                 return WebAPI.BuildErrorMessage(SharedErrors.Database.WrongCredentials);
            }
        }
    }
}
