namespace Companion.MassLynx
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using Harmony.Grounds;
    using Harmony.Grounds.FileSystem;
    using SharedErrors;
    using SharedPayloads;
    using Error = SharedErrors.Error;

    /// <summary>
    /// This class defines an object in charge of storing and centralizing all the communications
    /// between the MassLynx and the host, namely: the Service binary, the companion application and the
    /// web API service.
    /// </summary>
    public sealed class APIHandler : IAPIHandler, IDisposable
    {
        /// <summary>
        /// Stores the controller to use this instance to communication with MassLynx.
        /// </summary>
        private readonly ControllerWebAPI m_APIcontroller;

        /// <summary>
        /// Initializes a new instance of the <see cref="APIHandler"/> class.
        /// </summary>
        public APIHandler()
        {
            m_APIcontroller = new();
        }

        /// <summary>
        /// Implementation of the <see cref="IDisposable"/> interface to properly dispose all the subresources
        /// mounted on this object thatrequire a strict disposal policy when going out of scope.
        /// </summary>
        public void Dispose()
        {
            m_APIcontroller.Dispose();
        }

        /// <summary>
        /// Updates the handles of the MassLynx API with its own internal API endpoints. This ensures we can properly
        /// empower remote MassLynx API calls and let the customers do their stuff.
        /// </summary>
        /// <returns>A dictionary of <c>&lt;string, Action&lt;JobID, object&gt;&gt;</c> mapping each API endpoint to
        /// a proper handler that will unpack the incoming network payload.</returns>
        Dictionary<string, Action<Guid, object>> IAPIHandler.GetHandles()
        {

            string serial = m_APIcontroller.GetSerial();


            return new()
            {
                { "masslynx.reset", HandleMasslynxReset },
                { "masslynx.results", HandleMassLynxResults },
                { "masslynx.status." + serial, HandleMasslynxStatus },
                { "masslynx.analyze." + serial, HandleMasslynxAnalyze },
            };
        }


        /// <summary>
        /// Retrieves the serial that this API handler is currently bound to be communicating with.
        /// </summary>
        /// <returns>Returns the serial (<c>string</c> object) currently being under control of this API handler.
        /// </returns>
        string IAPIHandler.GetSerial()
        {
            return m_APIcontroller.GetSerial();
        }

        /// <summary>
        /// The handler to use in order to perform a complete hard reset of all the internal states of the MassLynx
        /// software but without breaking the connectivity/operations with the underlying instrument.
        /// </summary>
        /// <param name="ID">The unique ID of the request received from the HTTP api in charge of the communication with
        /// this service instance.</param>
        /// <param name="content">The deserialized payload placed on the network and bounded to the request represented
        /// by its <paramref name="ID"/>.</param>
        private void HandleMasslynxReset(Guid ID, object? content)
        {
            Result result;

            var serialized = Error.InternalError("");

            if (content != null)
            {
                string? apiSID = ((JsonElement)content).GetString();

                if (apiSID != null)
                {

                    // Retrieve (or update) the current user's SID, this is crucial to fire the MassLynx requests on
                    // the right registry node (SID specific).
                    if ((result = m_APIcontroller.UpdateSIDFromAPI(apiSID)).Ok())
                    {
                        // Perform a hard reset of MassLynx's internal state: after this routine, we should be clean,
                        // but ready to analyze samples again.
                        if ((result = m_APIcontroller.Reset(5000)).Ok())
                        {
                            Logger.DBG("MassLynx Reset operation has been properly performed: we should be back in " +
                                "a clean state from now on");
                            serialized = Error.Success();
                        }
                        else
                            Logger.ERR($"Failure in performing the hard reset of the system: {result}");
                    }
                    else
                        Logger.ERR($"Failure while updating the service's SID to open the proper registry: {result}");
                }
                else
                    Logger.ERR($"Bad parameter given to the 'reset' service call: " +
                        $"[{content}] of type [{content.GetType().FullName}]");
            }
            else
                Logger.ERR($"Bad parameter given to the 'reset' service call: " +
                        $"[{content}] of type [null]");

            Worker.Instance.IPC.Server.SendPayload(ID, serialized.Serialize());
        }

        /// <summary>
        /// The handler in charge of the 'masslynx.status' API endpoint implementing the handling of the status request
        /// by reporting metada about the underlying MassLynx's status.
        /// </summary>
        /// <param name="ID">The unique ID associated with the incoming request launched from the WEB API service.</param>
        /// <param name="content">The decoded payload related to the request <paramref name="ID"/>.</param>
        private void HandleMasslynxStatus(Guid ID, object? content)
        {

            Result result;
            JSON serialized = Error.InternalError("");

            if (content != null)
            {
                // Retrieve the content transmitted as the decode results of this request, in this case it allows us to
                // extract the user SID, which is necessary to retrieve the proper registry settings from the operating
                // system.  Without this crucial step, the service would not load the proper parameters given by the
                // companion UI application.
                string? apiSID = ((JsonElement)content).GetString();
                if (apiSID != null)
                {
                    // Retrieve (or update) the current user's SID, this is crucial to fire the MassLynx requests on
                    // the right registry node (SID specific).
                    if ((result = m_APIcontroller.UpdateSIDFromAPI(apiSID)).Ok())
                    {
                        MasslynxStatusPayload payload = new()
                        {
                            Ready = false,
                            Device = new()
                            {
                                Status = string.Empty,
                                FlowRate = 0.0f,
                                Reservoirs = new(),
                                Timestamp = string.Empty
                            },
                        };

                        if ((result = m_APIcontroller.LoadStatus(ref payload)).Ok())
                            serialized = payload;
                        else
                            Logger.ERR($"Failure while retrieving Masslynx's status: {result}");

                    }
                    else
                        Logger.ERR($"Failure while updating the application's SID to [{apiSID}]: {result}");
                }
                else
                    Logger.ERR($"masslynxStatus call from the WebAPI didn't give a valid user SID: impossible to load MassLynx status " +
                        $"without it: [{content}] (of type: [{content.GetType().FullName}])");

            }
            else
                Logger.ERR($"masslynxStatus call from the WebAPI didn't give a valid user SID: impossible to load MassLynx status " +
                        $"without it: [{content}] (of type: [null])");

            Worker.Instance.IPC.Server.SendPayload(ID, serialized.Serialize());
        }

        /// <summary>
        /// The handler in charge of the 'masslynx.result' API endpoint implementing the handling of the result history
        /// request by reporting metada about the underlying MassLynx's history.
        /// </summary>
        /// <param name="ID">The unique ID associated with the incoming request launched from the WEB API service.</param>
        /// <param name="content">The decoded payload related to the request <paramref name="ID"/>.</param>
        private void HandleMassLynxResults(Guid ID, object? content)
        {

            Result result = default;
            JSON serialized = Error.BadParameters("");

            if (content != null)
            {
                // Retrieve the content transmitted as the decode results of this request, in this case it allows us to
                // extract the user SID, which is necessary to retrieve the proper registry settings from the operating
                // system.  Without this crucial step, the service would not load the proper parameters given by the
                // companion UI application.
                MasslynxResultsRequest request = new()
                {
                    Start = -1,
                    NumberOfElements = -1
                };

                // Unpack and unserialize the JSON reprensentation of the received payload on the network, indeed since
                // we have on our own created this request, we do know that the incoming payload has a standard format
                // so we can unserialize it safely.
                if (JSON.Unserialize<MasslynxResultsRequest>(((JsonElement)content).GetRawText()).TryUnpack(ref request, ref result))
                {
                    // Retrieve (or update) the current user's SID, this is crucial to fire the MassLynx requests on
                    // the right registry node (SID specific).
                    if (request.SID != null && (result = m_APIcontroller.UpdateSIDFromAPI(request.SID)).Ok())
                    {

                        MasslynxResults results = new()
                        {
                            Samples = new(),
                            TotalFound = 0
                        };

                        if (m_APIcontroller.GetResultsHistory(request.Start, request.NumberOfElements).TryUnpack(ref results, ref result))
                            serialized = results;
                        else
                        {
                            Logger.ERR($"Failure while retrieving the request history results: {result}");
                            serialized = Error.InternalError("");
                        }
                    }
                    else
                    {
                        Logger.ERR($"Failure while updating the application's SID to [{request.SID}]: {result}");
                        serialized = Error.InternalError("");
                    }

                }
                else
                    Logger.ERR($"Failure in parsing the incoming payload for the masslynx/result handler: {result}");

            }
            else
                Logger.ERR("No payload given to the 'get masslynx result' endpoint");

            Worker.Instance.IPC.Server.SendPayload(ID, serialized.Serialize());
        }

        /// <summary>
        /// The handler in charge of the 'masslynx.analyze' API endpoint implementing the handling of the samples
        /// analysis request by reporting metada (not a real analysis operation as this requires support from
        /// 'masslynx.techno' service request, which has not been implemeneted yet).
        /// </summary>
        /// <param name="ID">The unique ID associated with the incoming request launched from the WEB API service.</param>
        /// <param name="content">The decoded payload related to the request <paramref name="ID"/>.</param>
        private void HandleMasslynxAnalyze(Guid ID, object? content)
        {

            Result result = default;
            Error serialized;

            if (content != null)
            {
                string? payload = ((JsonElement)content).GetRawText();

                if (payload != null)
                {

                    // Retrieve the content transmitted as the decode results of this request, in this case it allows us to
                    // extract the list of samples to analyze as well as the name to give to this list.
                    // Additionnally, the underlying payload can also provide us with the REST API SID
                    MasslynxAnalyzeRequest request = new()
                    {
                        Samples = string.Empty,
                        Name = string.Empty,
                        SID = null
                    };

                    // Unserialize the incoming payload into an object storing its own parameters.
                    if (JSON.Unserialize<MasslynxAnalyzeRequest>(payload).TryUnpack(ref request, ref result))
                    {

                        // Retrieve (or update) the current user's SID, this is crucial to fire the MassLynx requests on
                        // the right registry node (SID specific).
                        if (request.SID != null && (result = m_APIcontroller.UpdateSIDFromAPI(request.SID)).Ok())
                        {

                            // Save the payload to a file still on the service side, then "enqueue" it to MassLyx's own
                            // inner task management system for the automated analysis of certain tasks. Only the
                            // name's last part is taken, so the file stays in the working folder.

                            File tmp = new($"{Worker.Instance.WorkingFolder.Path}/{Path.GetFileName(request.Name.Replace('\\', '/'))}");

                            if ((result = tmp.Create()).Ok())
                            {
                                if ((result = tmp.Write(request.Samples.ReplaceLineEndings())).Ok())
                                {

                                    Logger.INF($"Now starting a new MassLynx sample analysis on file [{tmp.Path}]");
                                    if ((result = ((IController)m_APIcontroller).Enqueue(tmp)).Ok())
                                        serialized = Error.Success();
                                    else
                                    {
                                        Logger.ERR($"Failure during the startup of the new sample analysis of sample " +
                                            $"list [{tmp.Path}]: {result}");

                                        if (m_APIcontroller.ConsumeLastError().IsSome(out Error error))
                                            serialized = error;
                                        else
                                            serialized = Error.BadParameters("");
                                    }
                                }
                                else
                                {
                                    Logger.ERR($"Failure while generating the sample list file [{tmp.Path}]: {result}");
                                    serialized = Error.BadParameters("");
                                }
                            }
                            else
                            {
                                Logger.ERR($"Failure while generating the sample list file [{tmp.Path}]: {result}");
                                serialized = Error.BadParameters("");
                            }
                        }
                        else
                        {
                            Logger.ERR($"Failure before starting the sample analysis, no valid SID given by the companion app: {result}");
                            serialized = Error.BadParameters("");
                        }
                    }
                    else
                    {
                        Logger.ERR($"masslynx.analyze call from the WebAPI didn't send a valid Content payload [{payload}]");
                        serialized = Error.BadParameters("");
                    }

                }
                else
                {
                    Logger.ERR($"masslynx.analyze call from the WebAPI didn't send a valid payload [{content}] of type [{content.GetType().FullName}]");
                    serialized = Error.BadParameters("");
                }
            }
            else
            {
                Logger.ERR($"masslynx.analyze call from the WebAPI didn't send a valid payload [{content}] (of type: null)");
                serialized = Error.BadParameters("");
            }

            Worker.Instance.IPC.Server.SendPayload(ID, serialized.Serialize());
        }
    }
}
