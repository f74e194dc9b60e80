/*
 * Bridges service requests to an acquisition package through registry values, ini status files and
 * marker files on disk. A machine-wide registry key gives the package folder and executable name.
 * A per-user key, opened by UpdateSIDFromAPI, gives the queue, result, status and abort paths, so
 * most other methods report not-initialized until that call has succeeded. LoadStatus and
 * ParseStatusFile turn the package's ini files into a status payload. Enqueue and Abort drive the
 * queue by moving batch files and creating an abort file. GetResultsHistory reconciles a JSON
 * history file against the result folders, and m_lastError carries a domain error from Enqueue or
 * Abort until ConsumeLastError takes it.
 */
using Harmony;
using Companion.SharedPayloads;
using Companion.SharedErrors;
using Harmony.Grounds.Tools;
using Harmony.Grounds.FileSystem;
using Harmony.Grounds.OS;
using Harmony.Grounds;
using Error = Harmony.Grounds.Error;
using Timer = Harmony.Grounds.Timer;
using System.Globalization;
using System.Diagnostics;
using System.Text.RegularExpressions;

#nullable enable
namespace Companion.MassLynx
{
    public sealed class ControllerWebAPI : IController, IDisposable
    {
        /// <summary>
        /// Device states reported in the status payload; each value is written out as its attached
        /// string through GetEnumStringValue.
        /// </summary>
        enum HardwareState
        {
            [EnumStringValue("idle")]
            IDLE,
            [EnumStringValue("inError")]
            ERROR,
            [EnumStringValue("busy")]
            BUSY
        }

        /// <summary>
        /// User SID whose per-user settings key is currently open; it is set by a successful open
        /// and emptied by a failed one, so an empty value means no user key is open.
        /// </summary>
        private string m_activeSID;

        /// <summary>
        /// Per-user settings key opened under the users hive for m_activeSID; it is null until
        /// UpdateSIDFromAPI runs and again after CloseRegistry.
        /// </summary>
        private Harmony.Grounds.OS.Registry? m_autolynxSettings;
        /// <summary>
        /// Machine-wide key that supplies MasslynxFolder, MasslynxExecutableName and Serial; it is
        /// opened once in the constructor and released in Dispose.
        /// </summary>
        private readonly Harmony.Grounds.OS.Registry m_serviceRegistry;

        /// <summary>
        /// JSON store of past analyses under Acquisition:History, read and updated by
        /// GetResultsHistory.
        /// </summary>
        private readonly JSONFile m_history;

        /// <summary>
        /// Domain error from the latest Enqueue or Abort; Enqueue sets it, both methods clear it on
        /// entry, and ConsumeLastError returns it once.
        /// </summary>
        private Optional<SharedErrors.Error> m_lastError;


        public ControllerWebAPI()
        {
            // Starts as success so that an existing history file produces no error log.
            Result result = Error.AAOK;
            File historyFile = new File(Worker.Instance.WorkingFolder.Path + "/acquisitionHistory.json");

            // Short-circuit order: the file is created only when missing, and it is written only
            // when creation succeeded. The seeded JSON holds an empty Acquisition:History array,
            // so later GetArray calls find the expected path.
            if (!historyFile.Exists() && (
                !(result = historyFile.Create()).Ok() ||
                !(result = historyFile.Write("{\"Acquisition\":{\"History\":[]}}")).Ok()))
            {
                if (result.Err())
                {
                    // The failure is only logged and construction still completes, so the object
                    // exists even without a usable history file.
                    Logger.ERR($"Failure in creating the acquisition history file: the app will NOT be ready to trigger analysis: {result}");
                }
            }

            m_activeSID = string.Empty;
            m_autolynxSettings = null;

            m_serviceRegistry = new("SOFTWARE\\ZaldaLor\\Masslynx");
            // Opened under the local-machine hive; its success is not checked here, and LoadStatus
            // and GetSerial test IsOpen before they read it.
            m_serviceRegistry.Open(Harmony.Grounds.OS.Registry.Handle.KEY_LOCAL_MACHINE);

            m_history = new(historyFile);

            m_lastError = Optional<SharedErrors.Error>.None();
        }

        public void Dispose()
        {
            // The per-user key is released before the machine-wide key; both are owned by this
            // object.
            CloseRegistry();
            m_serviceRegistry.Dispose();
        }

        /// <summary>
        /// Also nulls the field, so the null checks in Abort, Enqueue and Reset treat the user key
        /// as absent until it is reopened.
        /// </summary>
        [DisposalMethod]
        private void CloseRegistry()
        {
            if (m_autolynxSettings != null)
            {
                m_autolynxSettings.Dispose();
                m_autolynxSettings = null;
            }
        }

        public Result UpdateSIDFromAPI(string SID)
        {
            Result result = Error.AAOK;
            // A repeated call with the active SID does nothing and returns AAOK, so callers can
            // invoke this on every request.
            if (SID != m_activeSID)
            {
                Logger.INF($"A new user started to use the companion app with SID [{SID}], time to open its registry keys");

                // The previous user's key is released before the field is replaced.
                CloseRegistry();
                m_autolynxSettings = new("SOFTWARE\\Micromass\\AutoLynx\\Settings");
                if ((result = m_autolynxSettings.Open(Harmony.Grounds.OS.Registry.Handle.KEY_USERS, SID, false)).Ok())
                {
                    m_activeSID = SID;
                }
                else
                {
                    // No key is open any more, so the next call with any other SID, the previous
                    // user's included, tries again. Meanwhile the field holds an unopened key, and
                    // the IsOpen checks elsewhere report not-initialized.
                    m_activeSID = string.Empty;
                    Logger.ERR($"Failure while opening the application's registry keys: {result}");
                }
            }
            return result;
        }

        /// <summary>
        /// Reads both marker-file paths in one registry call. Item1 is the sampling status file
        /// (StatusFile) and Item2 is the abort file (AbortFile); Reset and Enqueue rely on that
        /// order.
        /// </summary>
        private Result<(File, File)> GetAutolynxTokens()
        {
            // Stays AAERROR_NOT_INITIALIZED when no user key is open; a failed read replaces it
            // with the read error through TryUnpack.
            Result<(File, File)> result = Error.AAERROR_NOT_INITIALIZED;
            if (m_autolynxSettings != null && m_autolynxSettings.IsOpen())
            {
                Dictionary<string, string> parameters = [];
                if (m_autolynxSettings.ReadMultiple<string>(["StatusFile", "AbortFile"]).TryUnpack(ref parameters, ref result))
                {
                    File samplingFile = new(parameters["StatusFile"]);
                    File abortFile = new(parameters["AbortFile"]);

                    result = (samplingFile, abortFile);
                }
            }

            return result;
        }
        /// <summary>
        /// Single-value form of GetAutolynxTokens for the abort file, used by Abort.
        /// </summary>
        private Result<File> GetAbortFile()
        {
            Result<File> result = Error.AAERROR_NOT_INITIALIZED;
            if (m_autolynxSettings != null && m_autolynxSettings.IsOpen())
            {
                string path = string.Empty;
                if (m_autolynxSettings.Read<string>("AbortFile").TryUnpack(ref path, ref result))
                {
                    result = new File(path);
                }
            }
            return result;
        }

        /// <summary>
        /// Single-value form for the sampling status file; ParseStatusFile uses it to tell a
        /// running sample from an idle device.
        /// </summary>
        private Result<File> GetSamplingFile()
        {
            Result<File> result = Error.AAERROR_NOT_INITIALIZED;
            if (m_autolynxSettings != null && m_autolynxSettings.IsOpen())
            {
                string path = string.Empty;
                if (m_autolynxSettings.Read<string>("StatusFile").TryUnpack(ref path, ref result))
                {
                    result = new File(path);
                }
            }
            return result;
        }

        /// <summary>
        /// Fills payload.Device from the status ini. Reservoir levels, flow rate and timestamp are
        /// copied when present. The LC and MS status values and the queue entries then choose one
        /// HardwareState. The sampling file path is resolved first because the idle/busy decision
        /// needs it.
        /// </summary>
        private Result ParseStatusFile(IniFile statusFile, ref MasslynxStatusPayload payload)
        {
            Result result;
            if (GetSamplingFile().Unpack(out result).IsSome(out File sampleStatusFile))
            {
                if ((result = statusFile.Parse(true, false)).Ok())
                {
                    Result discard;
                    // Keys looked up in the LC Status section, one per solvent bottle; a missing
                    // key simply adds no reservoir entry.
                    string[] bottleReservoirs = ["%A", "%B", "%C", "%D"];
                    string lcStatus = string.Empty;
                    string msStatus = string.Empty;
                    string lcReady = string.Empty;
                    string msReady = string.Empty;
                    bool pausedQueue = false;
                    bool queued = false;

                    // When the setting is absent or unreadable, MS values are not read, and the MS
                    // readiness takes no part in the error decision.
                    bool msStatusCheck = Harmony.Application.Configuration.GetValue<bool>("Configuration:MSStatusCheck").UnpackOr(false);

                    if (result.Ok())
                    {
                        // LC status section
                        for (int index = 0; index < bottleReservoirs.Length; ++index)
                        {
                            // Lookup errors go into discard and are ignored, so a partial status
                            // file still yields a partial payload.
                            if(statusFile.GetValue<double>("LC Status", bottleReservoirs[index]).Unpack(out discard).IsSome(out double bottleContent))
                            {
                                payload.Device.Reservoirs.Add(new() { Name = bottleReservoirs[index], Content = bottleContent });
                            }
                        }

                        if (statusFile.GetValue<double>("LC Status", "Flow Rate").Unpack(out discard).IsSome(out double flowRate))
                        {
                            payload.Device.FlowRate = flowRate;
                        }

                        if (statusFile.GetValue<string>("Time Stamp", "Time").Unpack(out discard).IsSome(out string timestamp))
                        {
                            payload.Device.Timestamp = timestamp;
                        }

                        if (msStatusCheck)
                        {
                            // These reads leave msStatus and msReady as empty strings when the
                            // keys are missing, and an empty msReady then counts as not ready.
                            statusFile.GetValue<string>("MS Status", "Status").Unpack(out discard).IsSome(out msStatus);
                            statusFile.GetValue<string>("MS Status", "Ready").Unpack(out discard).IsSome(out msReady);
                        }
                        statusFile.GetValue<string>("LC Status", "Status").Unpack(out discard).IsSome(out lcStatus);
                        statusFile.GetValue<string>("LC Status", "Ready").Unpack(out discard).IsSome(out lcReady);

                        // Any count not starting with '0' marks the queue as occupied; for example
                        // "2" sets queued, while "0" leaves it false.
                        if (statusFile.GetValue<string>("Queue Status", "Process Running").Unpack(out discard).IsSome(out string queueCount) && !queueCount.StartsWith('0'))
                        {
                            Logger.DBG($"MassLynx queue currently has [{queueCount}] analysis enqueued");
                            queued = true;
                        }

                        // The first queue line is also checked, because the front entry can show
                        // work even when the count does not; any text other than "No queue"
                        // counts.
                        if (statusFile.GetValue<string>("Queue Status", "1").Unpack(out discard).IsSome(out string frontSample) && !frontSample.Contains("No queue"))
                        {
                            Logger.DBG($"MassLynx's queue front analysis: [{frontSample}]");
                            queued = true;
                        }

                        // A paused queue is treated like a queued one, so the device reports busy
                        // rather than idle.
                        if (statusFile.GetValue<string>("Queue Status", "Queue Paused").Unpack(out discard).IsSome(out string pausedStatus) && pausedStatus.Contains('1'))
                        {
                            Logger.DBG($"MassLynx queue is currently PAUSED");
                            pausedQueue = true;
                        }
                    }

                    // Refreshing device and queue status
                    if (lcStatus != "1" || (msStatusCheck && msReady != "1"))
                    {
                        payload.Device.Status = HardwareState.ERROR.GetEnumStringValue();
                    }
                    else if (queued || pausedQueue)
                    {
                        payload.Device.Status = HardwareState.BUSY.GetEnumStringValue();
                    }
                    else if (sampleStatusFile.Exists())
                    {
                        // An existing sampling status file means a sample is being acquired even
                        // when the queue section looks empty, so the state stays busy.
                        payload.Device.Status = HardwareState.BUSY.GetEnumStringValue();
                    }
                    else
                    {
                        payload.Device.Status = HardwareState.IDLE.GetEnumStringValue();
                    }
                    Logger.DBG($"MassLynx status: [LCStatus: {lcStatus}], [LCReady: {lcReady}], [MSStatus: {msStatus}], [MSReady: {msReady}]");
                }
                else
                {
                    Logger.ERR($"Failure in retrieving the sampling.sem file path: {result}");
                }
            }
            else
            {
                Logger.ERR($"Failure in retrieving the sampling.sem file path: {result}");
            }
            return result;
        }

        /// <summary>
        /// Needs both registry keys open. It reads the package folder's Masslynx.ini, and Ready is
        /// true only when status updates are enabled and the package executable is running. Only
        /// then does it follow StatusFileName to the status ini and pass it to ParseStatusFile,
        /// whose result becomes the return value.
        /// </summary>
        public Result LoadStatus(ref MasslynxStatusPayload payload)
        {
            Result result = Error.AAERROR_NOT_INITIALIZED;
            if (m_autolynxSettings != null && m_autolynxSettings.IsOpen() && m_serviceRegistry.IsOpen())
            {
                Dictionary<string, string> parameters = [];
                if (m_serviceRegistry.ReadMultiple<string>(["MasslynxFolder", "MasslynxExecutableName"]).TryUnpack(ref parameters, ref result))
                {
                    File masslynxSettingsFile = new(parameters["MasslynxFolder"] + "\\Masslynx.ini");
                    IniFile masslynxSettings = new(masslynxSettingsFile);

                    if ((result = masslynxSettings.Parse(false, true)).Ok())
                    {
                        string settingValue = string.Empty;
                        if (masslynxSettings.GetValue<string>("GlobalEntry", "UpdateStatus").TryUnpack(ref settingValue, ref result))
                        {
                            // UpdateStatus must be exactly "1"; any other value disables both
                            // Ready and the status-file parsing.
                            bool isUpdateEnabled = (settingValue == "1");
                            payload.Ready = isUpdateEnabled && Processes.IsRunning(parameters["MasslynxExecutableName"]);

                            // settingValue is reused here to hold the status file path. When updates
                            // are disabled this read is skipped and result keeps the earlier
                            // success, so control reaches the warning branch, not the error
                            // branch.
                            if (isUpdateEnabled && masslynxSettings.GetValue<string>("GlobalEntry", "StatusFileName").TryUnpack(ref settingValue, ref result))
                            {
                                File statusIni = new(settingValue);
                                if (statusIni.Exists())
                                {
                                    result = ParseStatusFile(new IniFile(statusIni), ref payload);
                                }
                                else
                                {
                                    Logger.ERR($"Status.ini file at path [{settingValue}] doesn't exist");
                                    // A configured but absent status file is reported as
                                    // AAERROR_NOT_FOUND, and the device fields stay untouched.
                                    result = Error.AAERROR_NOT_FOUND;
                                }
                            }
                            else if (result.Err())
                            {
                                Logger.ERR($"Failure in retrieving the current path of the status.ini file: {result}");
                            }
                            else
                            {// might not be denoting an error by itself (update has just been disabled in Settings)
                                Logger.WRN("MassLynx is wrongly setup, the status.ini file is NOT being updated for the time being");
                            }
                        }
                        else
                        {
                            Logger.ERR($"Failure in retrieving the current status of the status.ini handling from MassLynx: {result}");
                        }
                    }
                    else
                    {
                        Logger.ERR($"Failure in parsing the masslynx settings files at [{masslynxSettingsFile.Path}]: {result}");
                    }
                }
                else
                {
                    Logger.ERR($"Failure while reading the service's registry key: {result}");
                }
            }
            else
            {
                Logger.ERR($"Failure to load the current Masslynx's status: the registry key aren't opened");
            }
            return result;
        }

        /// <summary>
        /// Aborts the queue, then waits up to timeout milliseconds for the sampling status file to
        /// disappear. Once it is gone the abort file is deleted so later enqueues are not blocked.
        /// If the file is still there, the call returns AAERROR_TIMEOUT and leaves the abort file
        /// in place.
        /// </summary>
        public Result Reset(int timeout/*ms*/)
        {
            Result result = Error.AAERROR_NOT_INITIALIZED;
            Logger.INF("A request to reset the sample analysis queue has been received");

            // need the analysis queue running to trigger the abort process
            if (m_autolynxSettings != null)
            {
                // Goes through the explicit interface implementation, which also clears
                // m_lastError and checks that the queue process is running.
                result = ((IController)this).Abort();
                if (result.Ok())
                {
                    // At this point abort has been requested but AutoLynx might wait until the end of the current analysis job

                    Result<(File, File)> tokens = GetAutolynxTokens();
                    if (tokens.Ok())
                    {
                        // To consider the process succesfully aborted the sampling process must be over and the abort token removed
                        Timer processAbortTimer = new();

                        // The sleep comes before the check, so at least 500 ms pass even with a
                        // zero timeout. With a 2000 ms timeout, about four sleeps run before the
                        // elapsed time reaches the limit.
                        do
                        {
                            // lightweight partial CPU core solution to sleep rather than try to abort too soon
                            Timer.Sleep(500);
                        } while (processAbortTimer.ElapsedTimeMs < timeout && tokens.Value.Item1.Exists());

                        // but at the end, if the queue has not ended, we have to decrare a fatal error and tell the user
                        if (!tokens.Value.Item1.Exists())
                        {
                            // if ongoing process ended, then just delete the abort token
                            if ((result = tokens.Value.Item2.Delete()).Err())
                            {
                                // A failed deletion is returned as the result, so Reset reports
                                // failure even though the queue has stopped.
                                Logger.ERR($"Failure in deleting the abort token file [{tokens.Value.Item2.Path}]: {result}");
                            }
                        }
                        else
                        {// there is no way to make sure the process really ended
                            Logger.ERR($"After {timeout}ms AutoLynx still didn't terminated its queue (file [{tokens.Value.Item1.Path}] still exists");
                            // The abort file is not deleted on this path, so it remains for the
                            // package to act on.
                            result = Error.AAERROR_TIMEOUT;
                        }
                    }
                    else
                    {
                        result = tokens.Error;
                        Logger.ERR($"Failure while loading from the registry the sampling.sem path: {result}");
                    }
                }
            }
            else
            {
                Logger.ERR($"Failure in resetting the process, the autolynx registry has not been open yet");
            }

            return result;
        }

        /// <summary>
        /// Asks the queue process to stop by creating the abort file at the path from the user key.
        /// It fails with a logged error when the key is absent or the process named "AutoLynx" is
        /// not running. In that process-not-running case result stays AAERROR_NOT_INITIALIZED.
        /// </summary>
        Result IController.Abort()
        {
            Result result = Error.AAERROR_NOT_INITIALIZED;
            string abortFilePath = string.Empty;

            Logger.INF("A request to abort AutoLynx's queue has been received");
            ResetLastError();
            if (m_autolynxSettings != null)
            {
                if (Processes.IsRunning("AutoLynx"))
                {
                    // When the path cannot be read, result carries that read error and the log
                    // shows an empty path.
                    if (GetAbortFile().Unpack(out result).IsSome(out File? abortFile))
                    {// touching the file tells AutoLynx to abort the current queue
                        abortFilePath = abortFile.Path;
                        result = abortFile.Create();
                    }

                    if (result.Err())
                    {
                        Logger.ERR($"Failure in creating the abort file [{abortFilePath}]: {result}");
                    }
                }
                else
                {
                    Logger.ERR($"AutoLynx doesn't seems to be running: impossible to abort the execution without having it running");
                }
            }
            else
            {
                Logger.ERR($"The autolynx registry isn't open yet");
            }

            return result;
        }

        /// <summary>
        /// Validates the batch file name, moves the file into the queue folder from the user key,
        /// then waits about one second for the sampling status file to appear as proof that
        /// processing started. Failures that a user should see are also recorded in m_lastError.
        /// </summary>
        Result IController.Enqueue(File batchFile)
        {
            ResetLastError();
            Result result = default;
            if (m_autolynxSettings != null)
            {
                string serviceName = string.Empty;
                // A failed read of the executable name and a process that is not running both end
                // in the same branch, which sets MasslynxNotRunning and AAERROR_NOT_INITIALIZED.
                if (m_serviceRegistry.Read<string>("MasslynxExecutableName").TryUnpack(ref serviceName, ref result) && Processes.IsRunning(serviceName))
                {
                    string masslynxRoot = string.Empty;
                    string batchFilename = string.Empty;
                    Dictionary<string, string> parameters = [];
                    // The three reads short-circuit, and result holds the error of the first one
                    // that failed.
                    if (m_autolynxSettings.ReadMultiple<string>(["Filters", "QueueDir"]).TryUnpack(ref parameters, ref result) &&
                        m_serviceRegistry.Read<string>("MasslynxFolder").TryUnpack(ref masslynxRoot, ref result) &&
                        batchFile.Basename().TryUnpack(ref batchFilename, ref result)
                        )
                    {
                        // Group 1 must be eight digits, an underscore and six digits, matching the
                        // yyyyMMdd_HHmmss format parsed below; group 2 is the free text before the
                        // fixed suffix. The five-second timeout bounds regex matching time.
                        Regex batchFilenamePattern = new(@"(\d+_\d+)_(.*)?-zaldalor-samples-masslynx.csv", RegexOptions.None, TimeSpan.FromSeconds(5));
                        var match = batchFilenamePattern.Match(batchFilename);
                        if(match.Groups.Count > 2)
                        {
                            // The parsed timestamp dates the history entry; an unparseable
                            // value returns AAERROR_INVALID_PARAM.
                            if (DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime requestTimestamp))
                            {
                                if (GetAutolynxTokens().Unpack(out result).IsSome(out (File sampleFile, File abortFile) tokens))
                                {
                                    string queuingPath = parameters["QueueDir"];
                                    File destinationPath;
                                    // A queue folder starting with '.' is treated as relative to
                                    // the package folder. For example, ".\Queue" becomes
                                    // "{MasslynxFolder}/.\Queue/{name}", while an absolute path is
                                    // used as it is.
                                    if (queuingPath.StartsWith('.'))
                                    {
                                        destinationPath = new File($"{masslynxRoot}/{queuingPath}/{batchFilename}");
                                    }
                                    else
                                    {
                                        destinationPath = new File($"{queuingPath}/{batchFilename}");
                                    }

                                    if (tokens.abortFile.Exists())
                                    {
                                        Logger.WRN("The abort semaphore was present and has to be removed before enqueuing a new sample file");
                                        // A semaphore that stays would abort the batch, so
                                        // nothing is queued then.
                                        result = tokens.abortFile.Delete();
                                    }

                                    // IMPORTANT the current code assumes the current batch file is under a temporary path that will be deleted as soon as Enqueue is called: so the file MUST be moved into AutoLynx's batchfile queue path
                                    if (result.Ok() && (result = batchFile.Move(destinationPath)).Ok())
                                    {
                                        Logger.INF($"New sample analysis added to Autolynx Queue at [{destinationPath.Path}]");
                                        // Recorded as running until GetResultsHistory finds the file in a result folder
                                        m_history.AppendValue("Acquisition:History", new AnalysisHistory()
                                        {
                                            Name = match.Groups[2].Value,
                                            Result = AnalysisHistory.AnalysisStatus.RUNNING,
                                            Timestamp = requestTimestamp.ToString("s"),
                                            FileName = batchFilename
                                        });
                                        m_history.CommitChanges();

                                        // Considering the task as sucessful if 1 second after the declared enqueue, we have:
                                        // - sampling.sem showning the masslynx service is processing
                                        // OR the file failed to be processed
                                        Timer queuingTimeout = new();
                                        do
                                        {
                                            Timer.Sleep(100); // there is a lot of risk that the caller deletes the processed sample file right after this method returns
                                        } while (!tokens.sampleFile.Exists() && queuingTimeout.ElapsedTimeMs < 1000);

                                        if (!tokens.sampleFile.Exists())
                                        {
                                            Logger.ERR($"AutoLynx never started the sampling process, either the file is broken or AutoLynx is, anyway the process failed !");
                                            // A timeout here is recorded as SampleAnalysisFailed
                                            // even though the batch file has already been moved
                                            // into the queue.
                                            result = Error.AAERROR_TIMEOUT;
                                            m_lastError = Database.SampleAnalysisFailed;
                                        }
                                        else
                                        {
                                            Logger.DBG($"AutoLynx started a sampling process, the API's job is over and successful");
                                        }
                                    }
                                    else
                                    {
                                        Logger.ERR($"Failure while moving the batch file [{batchFile.Path}] to its queuing position [{destinationPath.Path}]: {result}");
                                        m_lastError = Database.SampleAnalysisFailed;
                                    }
                                }
                                else
                                {
                                    Logger.ERR($"Failure while retrieving the AutoLynx token files: {result}");
                                }
                            }
                            else
                            {
                                Logger.ERR($"Failure while converting the timestamp [{match.Groups[1].Value}] into its readable value (invalid time format)");
                                result = Error.AAERROR_INVALID_PARAM;
                            }
                        }
                        else
                        {
                            Logger.ERR($"Failure while extracting data from the filename of the batch file [{batchFilename}]");
                            result = Error.AAERROR_INVALID_PARAM;
                        }
                    }
                    else
                    {
                        Logger.ERR($"Failure to enqueue a new sample list: the autolynx registry couldn't be read properly: {result}");
                    }
                }
                else
                {
                    Logger.ERR($"MassLynx isn't up and running preventing to startup the sample analysis");
                    m_lastError = Database.MasslynxNotRunning;
                    result = Error.AAERROR_NOT_INITIALIZED;
                }
            }
            else
            {
                Logger.ERR($"Failure to enqueue a new sample list: the autolynx registry isn't opened yet");
                result = Error.AAERROR_NOT_INITIALIZED;
            }
            return result;
        }

        /// <summary>
        /// Returns (processed folder, failed folder), both built under the package folder from
        /// ProcessedDir and FailedDir. On any read failure the result stays AAERROR_NOT_INITIALIZED
        /// and the actual read error is only logged.
        /// </summary>
        public Result<(Folder, Folder)> GetAutolynxResultFolders()
        {
            Result<(Folder, Folder)> result = Error.AAERROR_NOT_INITIALIZED;
            Result discard = Error.AAOK;
            if (m_autolynxSettings != null)
            {
                Dictionary<string, string> parameters = [];
                string masslynxRoot = string.Empty;
                if (m_autolynxSettings.ReadMultiple<string>(["ProcessedDir", "FailedDir"]).TryUnpack(ref parameters, ref discard) &&
                    m_serviceRegistry.Read<string>("MasslynxFolder").TryUnpack(ref masslynxRoot, ref discard))
                {
                    result = (new Folder(masslynxRoot + "/" + parameters["ProcessedDir"] + "/"), new Folder(masslynxRoot + "/" + parameters["FailedDir"] + "/"));
                }
                else
                {
                    Logger.ERR($"Failure while opening known paths of AutoLynx from the registry: {discard}");
                }
            }
            else
            {
                Logger.ERR($"AutoLynx registry isn't open: cannot find the application's result folders");
            }
            return result;
        }

        /// <summary>
        /// Returns a page of history entries with the newest first, where startID counts entries
        /// skipped from the newest end. Before paging it settles trailing RUNNING entries by
        /// checking whether their file has reached the processed or failed folder, and it writes
        /// those changes back to the JSON file.
        /// </summary>
        public Result<MasslynxResults> GetResultsHistory(int startID, int numberOfElements)
        {
            Result<MasslynxResults> result = Error.AAERROR_NOT_INITIALIZED;
            List<AnalysisHistory> history = [];

            if (m_history.GetArray<AnalysisHistory>("Acquisition:History").TryUnpack(ref history, ref result))
            {
                Result<(Folder, Folder)> commonAnalysisFolders = GetAutolynxResultFolders();
                if (commonAnalysisFolders.Ok())
                {
                    bool allValuesParsed = false;
                    bool historyChanged = false;

                    // History is stored oldest first. With 10 entries, startID 2 and
                    // numberOfElements 3, startIndex is max(0, 10-2-3) = 5 and the count is min(3,
                    // 10-2-5) = 3. Entries 5 to 7 are selected and then reversed to 7, 6, 5, which
                    // skips the two newest (9 and 8). A last page holds only what is left, and a
                    // startID past the end none.
                    int startIndex = Math.Max(0, history.Count - startID - numberOfElements);
                    int numberOfCalculatedElements = Math.Min(numberOfElements, history.Count - startID - startIndex);

                    // The scan runs from the newest entry backwards and stops at the first entry
                    // that is not RUNNING, so only the run of RUNNING entries at the tail is
                    // checked against the folders.
                    for (int index = history.Count -1; !allValuesParsed && index >= 0; --index)
                    {
                        if (history[index].Result == AnalysisHistory.AnalysisStatus.RUNNING)
                        {// There is no sufficiently easy alternative than checking manually if a file exists: let's do that

                            // Each RUNNING entry's FileName is looked up in both result folders; a
                            // file in the processed folder takes precedence over one in the failed
                            // folder.
                            File successFile = new(commonAnalysisFolders.Value.Item1.Path + "/" + history[index].FileName);
                            File failureFile = new(commonAnalysisFolders.Value.Item2.Path + "/" + history[index].FileName);
                            if (successFile.Exists())
                            {
                                history[index].Result = AnalysisHistory.AnalysisStatus.PROCESSED;
                                m_history.SetValue<AnalysisHistory.AnalysisStatus>($"Acquisition:History[{index}]:Result", AnalysisHistory.AnalysisStatus.PROCESSED);
                                // Clearing FileName in the stored JSON keeps a settled entry from
                                // being matched against the folders again; the in-memory list
                                // changes only Result.
                                m_history.SetValue<string>($"Acquisition:History[{index}]:FileName", string.Empty);
                                Logger.DEV($"Analysis file [{successFile.Path}] exists: marking the history as PROCESSED");
                                historyChanged = true;
                            }
                            else if(failureFile.Exists())
                            {
                                history[index].Result = AnalysisHistory.AnalysisStatus.FAILED;
                                m_history.SetValue<AnalysisHistory.AnalysisStatus>($"Acquisition:History[{index}]:Result", AnalysisHistory.AnalysisStatus.FAILED);
                                m_history.SetValue<string>($"Acquisition:History[{index}]:FileName", string.Empty);
                                Logger.DEV($"Analysis file [{failureFile.Path}] exists: marking the history as FAILED");
                                historyChanged = true;
                            }
                            else if (historyChanged)
                            {
                                // An older entry with no result file among newer settled ones
                                // stays RUNNING, and the scan continues past it.
                                Logger.WRN($"We found a result entry (#{index}) still in 'running' despite following results are already marked with a proper result");
                            }
                        }
                        else
                        {
                            allValuesParsed = true;
                        }
                    }

                    if (historyChanged)
                    {
                        // The store is written once, and only when at least one entry changed.
                        m_history.CommitChanges();
                    }

                    // TotalFound is the full history length, so callers can page through it
                    // independently of the page size.
                    result = new MasslynxResults() { Samples = [], TotalFound = history.Count };
                    history.Skip(startIndex).Take(numberOfCalculatedElements).Reverse().ToList().ForEach(entry =>
                    {
                        result.Value.Samples.Add(new()
                        {
                            Name = entry.Name,
                            Result = entry.Result.GetEnumStringValue(),
                            Timestamp = entry.Timestamp
                        });
                    });
                }
                else
                {
                    Logger.ERR($"Failure while retrieving the AutoLynx's results folders: {commonAnalysisFolders}");
                    // A folder lookup failure returns that error and skips both the reconciliation
                    // and the paging.
                    result = commonAnalysisFolders.Error;
                }
            }
            else
            {
                Logger.ERR($"Failure while retrieving the acquisition history: {result}");
            }

            return result;
        }

        /// <summary>
        /// Returns an empty string when the machine key is closed or the Serial value cannot be
        /// read.
        /// </summary>
        public string GetSerial()
        {
            string serial = string.Empty;
            if (m_serviceRegistry.IsOpen())
            {
                serial = m_serviceRegistry.Read<string>("Serial").UnpackOr(string.Empty);
            }

            return serial;
        }

        private void ResetLastError()
        {
            m_lastError = Optional<SharedErrors.Error>.None();
        }

        /// <summary>
        /// Read-and-clear, so each recorded error is handed out once and a second call returns
        /// None.
        /// </summary>
        public Optional<SharedErrors.Error> ConsumeLastError()
        {
            Optional<SharedErrors.Error> err = m_lastError;
            m_lastError = Optional<SharedErrors.Error>.None();
            return err;
        }
    }
}
