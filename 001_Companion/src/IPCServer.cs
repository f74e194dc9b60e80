/*
 * Runs a background loop that takes payloads from a named-pipe server and routes each one. A
 * payload that parses as a generic message goes to a handler chosen by its type and optional
 * device id. One that parses instead as a pairing response is saved as a token file and handed to
 * Worker to start a sub-service. Start must be called first: it brings up the pipe server and
 * launches the loop only if that works. AddNewHandler adds entries to the same routing table, and
 * handlers answer through the pipe using the request's Guid.
 */
using System.Text.Json;
using Harmony.Network;

namespace Companion;

public class IPCServer : Runnable
{
    private readonly PipeServer m_ipcServer;
    private readonly Factory m_factory;

    /// <summary>
    /// Keys are either a message Type alone or "Type.DeviceId", as built in HandleWebAPICall; each
    /// action receives the request id to reply to and the message content.
    /// </summary>
    private readonly Dictionary<string, Action<Guid, object?>> m_handles;

#nullable disable
    public PipeServer Server => m_ipcServer;
#nullable restore

    internal IPCServer()
    {
        m_factory = new Factory();
        // The predicate accepts any argument, so the factory hands out NamedPipeServer whenever an
        // IIPCServer is requested.
        m_factory.RegisterImplementation<IIPCServer, NamedPipeServer>(_ => true);

        m_ipcServer = new PipeServer(m_factory, "companion-worker", 10, true);
        m_handles = new Dictionary<string, Action<Guid, object?>>
        {
            { "status", HandleGetStatus },
            { "dumpLogfiles", HandleDumpLogfiles }
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The pipe server is disposed before the factory its implementation came from.
            m_ipcServer.Dispose();
            m_factory.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Copies the handler's entries into the routing table and stops at the first name already
    /// taken. Entries copied before the clash stay registered: for handles {a, status}, "a" is
    /// added, "status" clashes with the built-in one, and AAERROR_ALREADY_EXIST is returned.
    /// </summary>
    internal Result AddNewHandler(IAPIHandler handler)
    {
        Result result = Error.AAOK;
        Dictionary<string, Action<Guid, object?>> handlers = handler.GetHandles();
        for (int i = 0; result.Ok() && i < handlers.Count; ++i)
        {
            KeyValuePair<string, Action<Guid, object?>> handleData = handlers.ElementAt(i);
            if (!m_handles.ContainsKey(handleData.Key))
            {
                m_handles[handleData.Key] = handleData.Value;
            }
            else
            {
                Logger.ERR($"Failure in registering handles [{handleData.Key}]: another handle with the same name already exists");
                result = Error.AAERROR_ALREADY_EXIST;
            }
        }

        return result;
    }

    /// <summary>
    /// Hides the base Start: the loop thread is launched only after the pipe server starts,
    /// otherwise the pipe's error is returned and Job never runs.
    /// </summary>
    internal new Result Start()
    {
        Result result = m_ipcServer.Start();
        if (result.Ok()) base.Run();
        return result;
    }

    protected override async Task Job()
    {
        (Guid id, string payload) incoming = (Guid.Empty, string.Empty);
        Logger.INF($"IPC server is now online");
        while (!IsKillRequired())
        {
            // When no payload is unpacked, the loop returns to the kill check, so a stop request
            // is seen between waits.
            if (!m_ipcServer.WaitNextPayload(1000).TryUnpack(ref incoming, out Result err)) continue;
            // The generic shape is tried first, so a payload that fits both shapes is always
            // routed as a generic message.
            Result<ZaldaLor.Payloads.GenericMessage> deserializedAsGeneric = JSON.Unserialize<ZaldaLor.Payloads.GenericMessage>(incoming.payload);
            if (deserializedAsGeneric.Ok())
            {
                Logger.DBG($"New API message received with action [{deserializedAsGeneric.Value!.Type}] for device [{deserializedAsGeneric.Value!.DeviceId}]");
                HandleWebAPICall(incoming.id, deserializedAsGeneric.Value!);
            }
            else
            {
                Result<ZaldaLor.Payloads.PairingResponse> deserializedAsPairing = JSON.Unserialize<ZaldaLor.Payloads.PairingResponse>(incoming.payload);
                if (deserializedAsPairing.Ok())
                {
                    Logger.INF($"New pairing process has been triggered ! [{deserializedAsPairing.Value!.SerialNumber}]");

                    // This is the same tokens folder Bootstrap scans for *.xml at startup, so a
                    // saved pairing is restored after a restart.
                    string masslynxTokenFolder = Path.Combine(Worker.Instance.WorkingFolder.Path, "tokens");
                    Folder tokens = new(masslynxTokenFolder);
                    if (tokens.Create().Ok())
                    {
                        string tokenPath = masslynxTokenFolder + "/" + deserializedAsPairing.Value!.SerialNumber + ".xml";
                        // The serial number comes straight from the payload. A value such as
                        // "..\x" resolves outside the folder and is dropped, although the folder
                        // itself has already been created.
                        if (!IsInsideFolder(masslynxTokenFolder, tokenPath))
                        {
                            Logger.ERR($"Pairing request discarded: serial number [{deserializedAsPairing.Value!.SerialNumber}] does not designate a file inside the tokens folder ({masslynxTokenFolder})");
                            continue;
                        }
                        File tokenFile = new(tokenPath);
                        ZaldaLor.Payloads.AuthenticationToken token = new()
                        {
                            LabDeviceId = deserializedAsPairing.Value!.UserId,
                            Token = deserializedAsPairing.Value!.Token,
                            Host = deserializedAsPairing.Value!.Host,
                            SerialNumber = deserializedAsPairing.Value!.SerialNumber,
                            Model = deserializedAsPairing.Value!.Model
                        };
                        // The token is written before the sub-service is created, so the file
                        // stays on disk even when creation fails and is retried at the next
                        // Bootstrap.
                        tokenFile.Write(token.Serialize());
                        err = await Worker.Instance.InstantiateSubService(token);
                        if (err.Err())
                        {
                            Logger.ERR($"Failure while registering a new client for pairing, the procedure returned the following result: {err}");
                            continue;
                        }
                    }
                    else
                    {
                        Logger.ERR($"Failure in creating the folder to contain the authentication tokens ({masslynxTokenFolder})");
                    }
                    // The pairing path never sends a reply on the pipe, whether it succeeds or
                    // fails.
                    continue;
                }
                // Reached only when both deserializations failed.
                Logger.ERR($"Unexpected payload (neither Generic message nor a Pairing one) has been discarded: [{incoming}]");
            }
        }
        Logger.INF($"IPC Server is now offline");
    }

    /// <summary>
    /// Adds a trailing separator to the resolved folder so that a sibling such as "tokens2\x.xml"
    /// does not pass a prefix check against "tokens". The comparison ignores case. If GetFullPath
    /// throws ArgumentException, the path counts as outside.
    /// </summary>
    private static bool IsInsideFolder(string folder, string path)
    {
        try
        {
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The routing key is Type, plus "." and DeviceId when DeviceId is non-empty: Type "reset" with
    /// DeviceId "7" gives "reset.7". An unknown key still gets a BadParameters reply, so every
    /// generic message is answered either by its handler or here.
    /// </summary>
    private void HandleWebAPICall(Guid ID, ZaldaLor.Payloads.GenericMessage incoming)
    {
        string key = incoming.Type;
        if (!string.IsNullOrEmpty(incoming.DeviceId)) key += $".{incoming.DeviceId}";

        if (m_handles.TryGetValue(key, out Action<Guid, object?>? value))
        {
            value(ID, incoming.Content);
            return;
        }

        Logger.ERR($"Unexpected WebAPI incoming call [{key}]: will be completely ignored");
        m_ipcServer.SendPayload(ID, SharedErrors.Error.BadParameters().Serialize());
    }

    /// <summary>
    /// Ready is always true. Devices holds one entry per registered API handler, with the
    /// dictionary key as Kind and the handler's serial as Id.
    /// </summary>
    private void HandleGetStatus(Guid ID, object? content)
    {
        SharedPayloads.StatusPayload response = new()
        {
            Ready = true,
            Devices = []
        };

        Dictionary<string, IAPIHandler> handlers = Worker.Instance.GetAPIHandlers();
        foreach (KeyValuePair<string, IAPIHandler> k in handlers)
            response.Devices.Add(new SharedPayloads.HandledDevice
            {
                Kind = k.Key,
                Id = k.Value.GetSerial()
            });

        m_ipcServer.SendPayload(ID, response.Serialize());
    }

    /// <summary>
    /// Expects the content to be a JSON string element holding the destination folder. It copies
    /// the current log file, then each rotated ".gz" file found for the seven previous days, and
    /// replies exactly once.
    /// </summary>
    private void HandleDumpLogfiles(Guid ID, object? content)
    {
        SharedErrors.Error error = SharedErrors.Error.BadParameters();
        if (content != null)
        {
            // An untyped object deserialized with System.Text.Json arrives as a JsonElement, so
            // only the String kind is accepted here.
            if (content is JsonElement jsonElement && jsonElement.ValueKind == JsonValueKind.String && jsonElement.GetString() is string folderPath)
            {
                string currentDate = DateTime.Now.ToString("yyyy-MM-dd");
                string absoluteLogfile = Logger.Path;

                // This is done separately as they are guaranteed to exists
                // so the destination folder is created by this operation
                File logfile = new(absoluteLogfile);
                File destFile = new(folderPath + "/" + logfile.Basename().UnpackOr(currentDate + "_service.log"));
                Result copyResult;
                // If the current log fails to copy, the reply is BadParameters and the older files
                // are not attempted.
                if ((copyResult = logfile.Copy(destFile)).Err())
                {
                    Logger.ERR($"Failure while copying the application's logfile from [{logfile.Path}] into [{destFile.Path}]: {copyResult}");
                    error = SharedErrors.Error.BadParameters();
                }
                else
                {
                    // While the others might not exists
                    for (int i = 0; i < 7; ++i)
                    {
                        string olderDate = DateTime.Now.AddDays(-(i + 1)).ToString("yyyy-MM-dd");
                        // Each candidate name swaps today's date in the log path for an earlier
                        // one and appends ".gz". If the path does not contain today's date, all
                        // seven candidates are the same name.
                        logfile = new File(absoluteLogfile.Replace(currentDate, olderDate) + ".gz");
                        if (logfile.Exists())
                        {
                            destFile = new File(folderPath + "/" + logfile.Basename().UnpackOr(olderDate + "_service.log"));
                            // Copy results for the older files are ignored, and Success is
                            // reported regardless.
                            logfile.Copy(destFile);
                        }
                    }

                    error = SharedErrors.Error.Success();
                }
            }
            else
            {
                Logger.ERR($"Bad parameter given to the 'dump logfile' service call: [{content}] of type [{content.GetType().FullName}]");
            }
        }
        else
        {
            Logger.ERR($"Bad parameter given to the 'dump logfile' service call: [{content}] of type [null]");
        }

        m_ipcServer.SendPayload(ID, error.Serialize());
    }
}
