/*
 * Keeps one laboratory device connected to the remote platform and runs the experiment protocols
 * it receives. The host calls Initialize once, then Update repeatedly, then Finalize. Update
 * reconnects when needed and, about once a minute, sends a ping, the status payload and the
 * feature payload. Commands arrive through callbacks registered in Initialize and go to handlers
 * for deploy, action start, pause, resume, abort and end; these drive the shared ProtocolRunner
 * and reply on the experiment channel. Runner errors come back through ChangeStatusToError, and
 * the status payload is read, changed and sent under m_lockStatus.
 */
namespace Companion.ZaldaLor;

using Harmony.Network;
using Companion.Rabbit;
using Harmony.Application;
using Harmony.Grounds;
using Harmony.Grounds.FileSystem;
using Harmony.Grounds.OS;
using Harmony.Grounds.Tools;
using Payloads;

/// <summary>
/// Device-side service that subclasses can extend by overriding LoadFeatures and Dispose, and by
/// filling m_features.
/// </summary>
public class Client : SubService, IDisposable
{
    /// <summary>
    /// Connection lifecycle: a device with an invalid token starts in state_addingToLab, moves to
    /// state_offline once a valid token file is read, and moves to state_online after a successful
    /// connect.
    /// </summary>
    enum ConnectionState
    {
        state_addingToLab,
        state_online,
        state_offline,
    };

    /// <summary>
    /// Device state; the EnumStringValue strings are what gets written into the Status field of the
    /// status payload.
    /// </summary>
    enum DeviceStatus
    {
        [EnumStringValue("ready")]
        READY,

        [EnumStringValue("busy")]
        BUSY,

        [EnumStringValue("in_error")]
        IN_ERROR
    };

    // Miscellaneous
    private Timer m_pingTimer;
    /// <summary>
    /// Replaced in Connect by the token read from disk while the device is still being added to a
    /// lab.
    /// </summary>
    private AuthenticationToken m_token;
    private ConnectionState m_state;
    private DeviceStatus m_deviceStatus;
    private ZaldaLorClient m_client;
    private HTTPClient m_httpClient;
    /// <summary>
    /// Milliseconds added up across regular pings; once it exceeds five minutes, the next ping is a
    /// full one.
    /// </summary>
    private long m_lastCheckup;
    /// <summary>
    /// Guards m_status and m_deviceStatus so that status changes, periodic status sends and
    /// serial-number reads do not interleave.
    /// </summary>
    private SingleLock m_lockStatus;
    // Status & Features payload builders
    private Payloads.DeviceStatus m_status;
    /// <summary>
    /// Left with null Tools unless a subclass fills it; DeployProtocol uses it to decide which
    /// actions this device runs itself.
    /// </summary>
    protected Payloads.DeviceFeatures m_features;
    private ProtocolRunner m_protocolRunner;
    /// <summary>
    /// Collects errors from ThrowError until ChangeStatusToError sends them as one message and
    /// clears the list.
    /// </summary>
    private Payloads.ErrorMessage m_errorMessage;

    /// <summary>
    /// Gives subclasses the same client instance that the handlers here use.
    /// </summary>
    protected ZaldaLorClient Zaldalor
    {
        get{ return m_client; }
    }

    /// <summary>
    /// Read under the status lock, so callers on other threads get a consistent value.
    /// </summary>
    public string SerialNumber
    {
        get
        {
            string serialNumber = "";
            using (ScopeLock scopeLock = new ScopeLock(m_lockStatus))
            {
                serialNumber = m_status.SerialNumber;
            };
            return serialNumber;
        }
    }

    /// <summary>
    /// The base service name includes the serial number, so each device gets its own named service.
    /// </summary>
    public Client(AuthenticationToken token) :
        base("Zaldalor-Client-" + token.SerialNumber)
    {
        Result _ = Error.AAOK;
        string serialNumber = token.SerialNumber, deviceIP = string.Empty, deviceMAC = string.Empty, connectionType = string.Empty;
        List<NetworkInterface> networkInterfaces = new List<NetworkInterface>();

        m_pingTimer = new Timer();

        // Auth. Token stuff
        m_token = token;
        // A valid token lets Initialize connect directly; otherwise the device waits in the
        // adding-to-lab state until Connect finds a valid token file.
        if (m_token.IsValid())
        {
            m_state = ConnectionState.state_offline;
        }
        else
        {
            m_state = ConnectionState.state_addingToLab;
        }
        // Device stuff
        m_deviceStatus = DeviceStatus.READY;
        // Miscellaneous stuff
        m_client = new ZaldaLorClient();
        m_httpClient = new HTTPClient();
        m_lastCheckup = 0;
        // Grab our current IP
        if (Network.GetInterfaces(true, NetworkInterface.Kind.Any).TryUnpack(out networkInterfaces, out _))
        {
            bool validInterface = false;
            // Takes the first interface that reports both a gateway and an IP address; if none
            // does, IP, MAC and connection type stay empty in the status payload.
            for (int i = 0; !validInterface && i < networkInterfaces.Count; i++)
            {
                if (networkInterfaces[i].GetGateway().TryUnpack(out string gateway, out _) &&
                    networkInterfaces[i].GetIP().TryUnpack(out deviceIP, out _))
                {
                    deviceMAC = networkInterfaces[i].MAC;
                    // Any interface that is not Ethernet is reported as wifi.
                    if (networkInterfaces[i].IsKind(NetworkInterface.Kind.Ethernet))
                    {
                        connectionType = "ethernet";
                    }
                    else
                    {
                        connectionType = "wifi";
                    }
                    validInterface = true;
                }
            }
        }
        // Status & Features stuff
        m_lockStatus = new SingleLock();
        m_status = new Payloads.DeviceStatus
        {
            Model = token.Model ?? "",
            SerialNumber = serialNumber,
            Status = m_deviceStatus.GetEnumStringValue(),
            Firmware = "1.232.0.COMPANIONAPP",
            Ip = deviceIP,
            Mac = deviceMAC,
            ConnectionType = connectionType,
            ExtraProperties = null
        };
        m_features = new DeviceFeatures
        {
            Tools = null
        };
        m_protocolRunner = new ProtocolRunner();
        // Runner failures send the collected errors to the experiment and put the device into the
        // in_error status.
        m_protocolRunner.OnError = ChangeStatusToError;
        m_errorMessage = new ErrorMessage();
        m_errorMessage.Errors = new List<ErrorDefinition>();
    }

    public virtual void Dispose()
    {
        m_client.Dispose();
        m_httpClient.Dispose();
        m_lockStatus.Dispose();
        m_protocolRunner.Dispose();
    }

    /// <summary>
    /// Sets the HTTP base address from the token host, then connects according to the current
    /// state. The command callbacks are registered only when both steps succeed, so a failed
    /// Initialize leaves the device unable to receive commands.
    /// </summary>
    public sealed override async Task<Result> Initialize()
    {
        Result result = m_httpClient.SetBaseURI(m_token.Host);
        if (result.Ok())
        {
            if (m_state == ConnectionState.state_offline)
            {
                result = await Connect();
            }
            else if (m_state == ConnectionState.state_addingToLab)
            {
                // Connects with the still-invalid token, skipping Connect, which would first try
                // to reload the token from disk and, when a valid one is present, also mark the
                // device online and send its status and features.
                result = await m_client.Connect(m_token);
            }
        }
        else
        {
            Logger.ERR("Failure in setting up the ZaldaLor's device-API HTTP address to [" + m_token.Host +
                "], the procedure returned the following result: " + result);
        }
        if (result.Ok())
        {
            // The second argument groups the callbacks: Simulate and PreDeploy come in as device
            // commands, while the rest concern the running experiment.
            m_client.RegisterCallback("Simulate",
                                    "device_cmds",
                                    async (protocol) =>
                                    {
                                        return await SimulateExperiment(protocol);
                                    });

            m_client.RegisterCallback("PreDeploy",
                                    "device_cmds",
                                    async (protocol) =>
                                    {
                                        return await PreDeploy(protocol);
                                    });

            m_client.RegisterCallback("StartActionRequest",
                                    "experiments",
                                    async (action) =>
                                    {
                                        return await StartAction(action);
                                    });

            m_client.RegisterCallback("Pause",
                                    "experiments",
                                    async (request) =>
                                    {
                                        return await PauseProtocol(request);
                                    });

            m_client.RegisterCallback("Resume",
                                    "experiments",
                                    async (request) =>
                                    {
                                        return await ResumeProtocol(request);
                                    });

            m_client.RegisterCallback("Abort",
                                    "experiments",
                                    async (request) =>
                                    {
                                        return await AbortProtocol(request);
                                    });

            // The End request is handled by ResetProtocol, which returns the device to ready and
            // drops the experiment subscription.
            m_client.RegisterCallback("End",
                                    "experiments",
                                    async (request) =>
                                    {
                                        return await ResetProtocol(request);
                                    });
        }
        return result;
    }

    /// <summary>
    /// Runs on every Update, so it doubles as the reconnect path; once the state is online, neither
    /// branch runs and the result stays AAOK.
    /// </summary>
    private async Task<Result> Connect()
    {
        Result result = Error.AAOK;

        if (m_state == ConnectionState.state_addingToLab)
        {
            // A token file that reads successfully but is still invalid keeps the state at
            // adding-to-lab with an OK result, so the next Update reads the file again.
            string tokenFilepath = Worker.Instance.WorkingFolder.Path + "/tokens/" + m_token.SerialNumber + ".xml";
            Result<AuthenticationToken> readResult = JSON.Read<AuthenticationToken>(new File(tokenFilepath));
            if (readResult.Ok())
            {
                m_token = readResult.Value;
                if (m_token.IsValid())
                {
                    Logger.INF("The Authentication Token is now valid: it is time to properly connect to ZaldaLor using it");
                    m_state = ConnectionState.state_offline;
                }
            }
            else
            {
                Logger.ERR("Failure while loading the authentication token, the procedure returned the following result: " + readResult);
                result = readResult.Error;
            }
        }
        if (m_state == ConnectionState.state_offline)
        {
            result = await m_client.Connect(m_token);
            if (result.Ok())
            {
                m_state = ConnectionState.state_online;
                // The first ping after connecting is always a full one.
                await m_client.Ping(true);
                using (ScopeLock scopeLock = new ScopeLock(m_lockStatus))
                {
                    await m_client.SendStatus(m_status);
                }
                // Features are sent on connect only when a subclass's LoadFeatures reports that it
                // filled them.
                if (LoadFeatures())
                {
                    await m_client.SendFeatures(m_features);
                }
            }
            else
            {
                Logger.WRN("Failure while connecting to ZaldaLor, the procedure returned the following result: " + result);
            }
        }
        return result;
    }

    /// <summary>
    /// Pings are throttled by m_pingTimer. Example: with ticks of 61,000 ms, m_lastCheckup goes
    /// 61,000, 122,000, 183,000, 244,000, 305,000 over five regular pings; the sixth tick sees more
    /// than 300,000, sends a full ping and resets the counter to zero, without adding that tick's
    /// time.
    /// </summary>
    public sealed override async Task<Result> Update()
    {
        Result result = await Connect();
        if (result.Ok())
        {
            if (m_pingTimer.ElapsedTimeMs > 60_000)
            {
                bool performFullPing = m_lastCheckup > 300_000;
                if (performFullPing)
                {
                    m_lastCheckup = 0;
                }
                else
                {
                    m_lastCheckup += m_pingTimer.ElapsedTimeMs;
                }

                await m_client.Ping(performFullPing);
                using (ScopeLock scopeLock = new ScopeLock(m_lockStatus))
                {
                    await m_client.SendStatus(m_status);
                }
                if (!m_protocolRunner.IsRunning()) // They are already notified via pause/resume/abort/done messages when the protocol is in progress
                {
                    await m_client.SendFeatures(m_features);
                }
                // Resetting the timer only after the sends means the next ping comes at least 60
                // seconds after this one.
                m_pingTimer.Reset();
            }

        }
        return result;
    }

    /// <summary>
    /// Disconnects first, then aborts and resets the runner so no protocol is left loaded.
    /// </summary>
    public override async Task<Result> Finalize()
    {
        Result result = Error.AAOK;
        m_client.Disconnect();
        m_protocolRunner.Abort();
        m_protocolRunner.Reset();
        return await Task.FromResult(result);
    }

    /// <summary>
    /// Sends the status payload only when the status actually changes, so repeated calls with the
    /// same value cost nothing. The payload update and the send happen under the lock, so a
    /// periodic send never carries a half-updated status.
    /// </summary>
    private async Task ChangeStatus(DeviceStatus newStatus)
    {
        using (ScopeLock scopeLock = new ScopeLock(m_lockStatus))
        {
            if (m_deviceStatus != newStatus)
            {
                Logger.DBG("Client's status changing from [" + m_deviceStatus.GetEnumStringValue() + "] into [" + newStatus.GetEnumStringValue() + "]");
                m_deviceStatus = newStatus;
                m_status.Status = m_deviceStatus.GetEnumStringValue();
                await m_client.SendStatus(m_status);
            }
        }
    }

    /// <summary>
    /// Returns whether m_features was filled; the base class reports false, so Connect sends no
    /// features here.
    /// </summary>
    public virtual bool LoadFeatures()
    {
        return false;
    }

    /// <summary>
    /// Marks the device busy first; the dry-run path in DeployProtocol sets it back to ready
    /// through ResetProtocol.
    /// </summary>
    private async Task<Result> SimulateExperiment(string protocol)
    {
        await ChangeStatus(DeviceStatus.BUSY);
        return await DeployProtocol(protocol, true);
    }

    /// <summary>
    /// The busy status stays set after a successful deploy and reverts to ready only if a deploy
    /// step fails or an End request arrives.
    /// </summary>
    private async Task<Result> PreDeploy(string protocol)
    {
        await ChangeStatus(DeviceStatus.BUSY);
        return await DeployProtocol(protocol, false);
    }

    /// <summary>
    /// Parses the protocol and sorts each action into one of two groups: actions this device can
    /// run, marked AUTO, and actions left to the platform, marked NONE. A dry run reports the plan
    /// as a simulation and resets. A real deploy subscribes to the experiment, sends the pre-deploy
    /// and deploy responses in that order, and only then gives the protocol to the runner; any
    /// failure along that chain resets the device to ready.
    /// </summary>
    private async Task<Result> DeployProtocol(string protocol, bool dryRun)
    {
        Result result = Error.AAOK;
        List<ActionDetails> actionDetails = new List<ActionDetails>();
        File incomingProtocolFile = new File(Worker.Instance.WorkingFolder.Path + "/.lastIncomingProtocol.json");
        File unserializedProtocolFile = new File(Worker.Instance.WorkingFolder.Path + "/.lastUnserializedProtocol.json");

        Result<Protocol> protocolObject;
        if ((protocolObject = JSON.Unserialize<Protocol>(protocol)).Ok())
        {
            Logger.INF("A new protocol [" + protocolObject.Value.Experiment.Name + "] is going to be unserialized");
            for (int i = 0; result.Ok() && i < protocolObject.Value.Experiment.Actions.Count; i++)
            {
                ProtocolAction protocolAction = protocolObject.Value.Experiment.Actions[i];
                // Steps are built before HandledByThisDevice is asked, with this client passed in
                // so that actions can reach its methods.
                protocolAction.BuildSteps(this);
                if (protocolAction.HandledByThisDevice(m_features))
                {
                    protocolAction.Automatized = ProtocolAction.AutoType.AUTO;
                    Logger.DEV("ACTION #" + i + ": HANDLED         (" + protocolAction.Serialize() + ")");
                }
                else
                {
                    protocolAction.Automatized = ProtocolAction.AutoType.NONE;
                    Logger.DEV("ACTION #" + i + ": WAIT-FOR-ZALDALOR (" + protocolAction.Serialize() + ")");
                }
                actionDetails.Add(new ActionDetails
                {
                    Index = protocolAction.Index,
                    EstimatedTime = protocolAction.EstimatedTime ?? default,
                    Auto = protocolAction.Automatized.GetEnumStringValue()
                });
            }
        }
        else
        {
            Logger.ERR("Failure while deploying the incoming protocol, the procedure returned the following result: " + protocolObject);
            result = protocolObject.Error;
            await ResetProtocol("");
        }

        // The raw incoming text is written to disk even when parsing failed.
        incomingProtocolFile.Write(protocol);
        if (protocolObject.Ok())
        {
            ExperimentDeployedResult deployResult = new ExperimentDeployedResult()
            {
                Id = protocolObject.Value.Experiment.Id,
                SetupScenarioId = protocolObject.Value.Experiment.SetupScenarioId ?? -1,
                Name = protocolObject.Value.Experiment.Name,
                Actions = actionDetails,
                Allocation = new List<DominoAllocation>(),
                Result = result.Ok()
            };
            if (!dryRun)
            {
                if ((result = await m_client.SubscribeToExperiment(protocolObject.Value.Experiment.Id)).Ok())
                {
                    if ((result = await m_client.SendToExperiment(new DeviceExperimentMessage()
                    {
                        Type = ExperimentPayloadType.PRE_DEPLOY_RESPONSE.GetEnumStringValue(),
                        LabDeviceId = m_client.LabDeviceID,
                        ExperimentId = protocolObject.Value.Experiment.Id,
                        Result = "ok"
                    })).Ok())
                    {
                        if ((result = await m_client.SendToExperiment(new DeviceExperimentMessage()
                        {
                            Type = ExperimentPayloadType.DEPLOY_RESPONSE.GetEnumStringValue(),
                            LabDeviceId = m_client.LabDeviceID,
                            ExperimentId = protocolObject.Value.Experiment.Id,
                            Result = "ok",
                            Experiment = deployResult
                        })).Ok())
                        {
                            // The protocol becomes runnable only after both responses were
                            // accepted, so StartAction cannot act on an experiment that the
                            // platform has not seen deployed.
                            m_protocolRunner.SetProtocol(protocolObject.Value);
                            unserializedProtocolFile.Write(protocolObject.Value.Serialize());
                        }
                        else
                        {
                            Logger.ERR("Failure while sending the deployment result to ZaldaLor, the procedure returned the following result: " + result);
                        }
                    }
                    else
                    {
                        Logger.ERR("Failure while sending the pre-deploy answer to ZaldaLor, the procedure returned the following result: " + result);
                    }
                }
                else
                {
                    Logger.ERR("Failure while subscribing the the protocol's experiment, the procedure returned the following result: " + result);
                }
                if (result.Err())
                {
                    await ResetProtocol("");
                }
            }
            else
            {
                // A simulation never keeps the protocol: the device returns to ready and the
                // runner is cleared before the simulation result is sent.
                await ResetProtocol("");
                result = await m_client.Send("DeviceSimulation", "device_events", deployResult);
            }
        }
        return result;
    }

    private async Task<Result> StartAction(string action)
    {
        Result result = Error.AAOK;

        Result<DeviceExperimentMessage> deviceExperimentPayload = JSON.Unserialize<DeviceExperimentMessage>(action);
        if (deviceExperimentPayload.Ok())
        {
            if (deviceExperimentPayload.Value.ActionIndex != null)
            {
                // Incoming action indices are one-based and the runner's are zero-based; an
                // ActionIndex of 3 starts runner action 2.
                int actionIndex = (int)deviceExperimentPayload.Value.ActionIndex - 1;
                if ((result = m_protocolRunner.StartAction(actionIndex)).Ok())
                {
                    // The ACTION_RETURNED message is sent only when the runner accepted the start,
                    // and it carries that action's details.
                    await m_client.SendToExperiment(new DeviceExperimentMessage()
                    {
                        Type = ExperimentPayloadType.ACTION_RETURNED.GetEnumStringValue(),
                        LabDeviceId = m_client.LabDeviceID,
                        ExperimentId = m_protocolRunner.ExperimentID,
                        Action = m_protocolRunner.GetActionDetails(actionIndex)
                    });
                }
            }
            else
            {
                Logger.WRN("Some nullptr exception almost got triggered, we're going to ignore this StartAction: " + action);
                result = Error.AAERROR_INVALID_PARAM;
            }
        }
        else
        {
            Logger.ERR("Failure while unserializing the start action payload, the procedure returned the following result: " + deviceExperimentPayload);
            result = deviceExperimentPayload.Error;
        }
        await Task.Run(() =>
        {
            return;
        });
        return result;
    }

    /// <summary>
    /// Only queues the error; nothing is sent until ChangeStatusToError runs.
    /// </summary>
    public void ThrowError(ErrorDefinition error)
    {
        m_errorMessage.Errors.Add(error);
    }

    /// <summary>
    /// The errors are sent before the status change and cleared only afterwards, so the message
    /// carries everything queued since the last report.
    /// </summary>
    public async Task ChangeStatusToError()
    {
        await m_client.SendToExperiment(new DeviceExperimentMessage()
        {
            Type = ExperimentPayloadType.NEW_ERROR.GetEnumStringValue(),
            LabDeviceId = m_client.LabDeviceID,
            ExperimentId = m_protocolRunner.ExperimentID,
            Errors = m_errorMessage
        });

        await ChangeStatus(DeviceStatus.IN_ERROR);
        m_errorMessage.Errors.Clear();
    }

    /// <summary>
    /// Forwards the caller's action and step indices unchanged, with no index conversion.
    /// </summary>
    public async Task NotifyStepStart(int actionID, int stepID)
    {
        await m_client.SendToExperiment(new DeviceExperimentMessage()
        {
            Type = ExperimentPayloadType.ACTION_STEP_STARTED.GetEnumStringValue(),
            LabDeviceId = m_client.LabDeviceID,
            ExperimentId = m_protocolRunner.ExperimentID,
            ActionIndex = actionID,
            ActionStepIndex = stepID
        });
    }

    /// <summary>
    /// The request text is ignored; the reply always reports ok and does not change the device
    /// status.
    /// </summary>
    public async Task<Result> PauseProtocol(string request)
    {
        int? experimentID = m_protocolRunner.ExperimentID; // Resume and abort reset the experiment ID
        m_protocolRunner.Pause();
        Result result = await m_client.SendToExperiment(new DeviceExperimentMessage()
        {
            Type = ExperimentPayloadType.PAUSE_RESPONSE.GetEnumStringValue(),
            LabDeviceId = m_client.LabDeviceID,
            ExperimentId = experimentID,
            Result = "ok"
        });
        return result;
    }

    public async Task<Result> ResumeProtocol(string request)
    {
        int? experimentID = m_protocolRunner.ExperimentID; // Resume and abort reset the experiment ID
        m_protocolRunner.Resume();
        Result result = await m_client.SendToExperiment(new DeviceExperimentMessage()
        {
            Type = ExperimentPayloadType.RESUME_RESPONSE.GetEnumStringValue(),
            LabDeviceId = m_client.LabDeviceID,
            ExperimentId = experimentID,
            Result = "ok"
        });
        return result;
    }

    /// <summary>
    /// Abort leaves the status as it is, so a busy device stays busy until an End request or
    /// another reset calls ResetProtocol.
    /// </summary>
    public async Task<Result> AbortProtocol(string request)
    {
        int? experimentID =  m_protocolRunner.ExperimentID; // Resume and abort reset the experiment ID
        m_protocolRunner.Abort();
        Result result = await m_client.SendToExperiment(new DeviceExperimentMessage()
        {
            Type = ExperimentPayloadType.ABORT_RESPONSE.GetEnumStringValue(),
            LabDeviceId = m_client.LabDeviceID,
            ExperimentId = experimentID,
            Result = "ok"
        });
        return result;
    }

    /// <summary>
    /// Also used internally with an empty request after a failed deploy or a simulation; the
    /// request text is never read and AAOK is always returned.
    /// </summary>
    public async Task<Result> ResetProtocol(string request)
    {
        await ChangeStatus(DeviceStatus.READY);
        await m_client.UnsubscribeFromExperiment();
        m_protocolRunner.Reset();
        return Error.AAOK;
    }
}
