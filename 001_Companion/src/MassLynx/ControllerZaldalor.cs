namespace Companion.MassLynx
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Companion.ZaldaLor;
    using Companion.ZaldaLor.Payloads;
    using Harmony.Grounds;
    using Harmony.Grounds.FileSystem;
    using Harmony.Grounds.OS;

    /// <summary>
    /// This class defines a controller in charge of remote controlling MassLynx's AutoLynx <i>AutoLynx</i>
    /// by telling it to perform certain operations, which can be requested either by the serial port, the
    /// socket server or internal SDK calls.
    /// </summary>
    /// <seealso cref="Client" />
    /// <seealso cref="IDisposable" />
    public class ControllerZaldalor : Client, IController
    {
        /// <summary>
        /// Stores the file watcher in charge of keeping track of the files sampled by MassLynx through AutoLynx.  This
        /// variable allows us to track the progression of a sampling by checking if the target file exists on a lowlevel
        /// basis reported by the operating system.
        /// </summary>
        private readonly FileWatcher m_fileWatcher;

        /// <summary>
        /// Stores the "AutoLynx" registry key in charge of editting the various parameters from the task scheduler, the
        /// registry is located in the "AutoLynx" key under "SOFTWARE/Micromass" to store and pass MassLynx's AutoLynx
        /// inner configuration.  The primary aim of this object is to provide a proper API to read/write content
        /// to the registry, this is not done by zaldaLor, which is why we need to come by code.
        /// </summary>
        private readonly Registry m_autolynxSettings;

        /// <summary>
        /// Stores a boolean value telling if this controller instance has successfully opened the registry key for the
        /// settings.  We coded this variable to handle transient loss of access to the registry, it tracks the ready
        /// state of the boolean value after the last attempt to open the registry.
        /// </summary>
        private bool m_ready;

        /// <summary>
        /// Initializes a new instance of the <see cref="ControllerZaldalor" /> class.
        /// </summary>
        /// <param name="token">The ZaldaLor connection token used to uniquely identify this client on the infrastructure.
        /// </param>
        public ControllerZaldalor(AuthenticationToken token) : base(token)
        {
            m_fileWatcher = new();
            m_autolynxSettings = new("SOFTWARE\\Micromass\\AutoLynx\\Settings");
            m_ready = false;
        }

        /// <summary>
        /// Implementation of the <see cref="IDisposable"/> interface to properly dispose all the ressources hold by
        /// this object.
        /// </summary>
        [ExcludeFromCodeCoverage(Justification = "Dispose object(s) explicitly when required")]
        public override void Dispose()
        {
            base.Dispose();
            m_fileWatcher.Dispose();
            m_autolynxSettings.Dispose();
        }

        /// <summary>
        /// Tries to open the underlying registry key if it hasn't been properly opened on a prior instruction.
        /// This prevents to loose access to the registry key in case we crash during its access and ensure
        /// yet again a transient state in which this procedure will fail - otherwise why do we wait for the key to be reopened?.
        /// </summary>
        private void TryOpenRegistryKey()
        {
            Result result = default;
            if (!m_ready)
            {
                // Try to open the file on the current user's profile since AutoLynx will be run within this session.
                string userID = string.Empty;
                if (Processes.GetProcessOwnerID("AutoLynx").TryUnpack(ref userID, ref result))
                {
                    if ((result = m_autolynxSettings.Open(Registry.Handle.KEY_USERS, userID)).Ok())
                        m_ready = true;
                    else
                        Logger.WRN($"Failure in opening the AutoLynx registry key, the procedure returned the " +
                            $"following result: {result}");
                }
                else
                    Logger.WRN($"Failure in retrieving the AutoLynx process owner, the procedure returned the " +
                        $"following result: {result}");
            }
        }

        /// <summary>
        /// Checks if the interface with MassLynx's underlying ZaldaLor infrastructure is up and running, meaning we can
        /// communicate with the AutoLynx application on the target instrument.
        /// </summary>
        /// <returns>Returns <c>true</c> if the connectivity with ZaldaLor is established, <c>false</c> otherwise.</returns>
        public bool IsReady()
        {
            TryOpenRegistryKey();
            bool ready = m_autolynxSettings.IsOpen();

            if (ready)
            {
                if (ready = Processes.IsRunning("AutoLynx"))
                {
                    if (ready = Processes.IsRunning("mlynx4"))
                        Logger.DBG("MassLynx is ready, everything has been setup as expected");
                    else
                        Logger.WRN("MassLynx control isn't ready: MassLynx application isn't currently running " +
                            "on the system");
                }
                else
                    Logger.WRN("MassLynx control isn't ready: AutoLynx application isn't currently running " +
                        "on the system");
            }
            else
                Logger.ERR("MassLynx control isn't ready: the registry key for the settings couldn't be open");

            return ready;
        }

        /// <summary>
        /// Checks if MassLynx is currently performing a sampling of its incoming sample queue.
        /// </summary>
        /// <returns>Returns either the error <see cref="Result"/> in charge of the access to the registry, or a
        /// <see cref="Result"/> object whose value tells if MassLynx has been asked to stop the current sampling
        /// by the outer world (the service).</returns>
        public Result<bool> SamplingOngoing()
        {

            TryOpenRegistryKey();
            Result<bool> result = m_autolynxSettings.Read<string>("StatusFile").Match<Result<bool>>(
                token =>
                {
                    File statusFile = new(token);
                    return statusFile.Exists();
                },
                error =>
                {
                    Logger.ERR($"Failure in retrieving the StatusFile registry key from MassLynx, the procedure " +
                        $"returned the following result: {error}");
                    return error;
                });

            return result;
        }

        /// <summary>
        /// Aborts the aquisition of the samples contained in the TaskScheduler, this procedure gracefully stops the
        /// aquisition of samples, which implies that any running sample might take some time to terminate
        /// (and are not immediately dropped)/.
        /// </summary>
        /// <returns>Returns an error <see cref="Result"/> object storing the error state of the underlying controller,
        /// or having a positive state in case the request has been sumbitted.</returns>
        Result IController.Abort()
        {
            Logger.DBG("Requested to ABORT the ongoing MassLynx sampling");

            TryOpenRegistryKey();
            Result result = m_autolynxSettings.Read<string>("AbortFile").Match(
                token =>
                {
                    File abortFile = new(token);
                    Result res = abortFile.Create();
                    if (res.Err())
                    {
                        Logger.ERR($"Failure in creating the AbortFile to stop MassLynx, the procedure returned the " +
                            $"following result: {res.Error}");
                    }

                    return res;
                },
                error =>
                {
                    Logger.ERR($"Failure in retrieving the AbortFile registry key from MassLynx, the procedure " +
                        $"returned the following result: {error}");
                    return error;
                });

            return result;
        }

        /// <summary>
        /// Enqueues an incoming batch file in the MassLynx's worklist for the execution of its workflow.
        /// </summary>
        /// <remarks>The pamater <paramref name="batchFile"/> has to comply with MassLynx sampling
        /// constraints, meaning that it has to be a '*.sst' file - in case it doesn't, we raise an error.</remarks>
        /// <param name="batchFile">The path to the batch file to execute, as specified above it has implicit
        /// constraints on its format and extension.</param>
        /// <returns>Returns a positive <see cref="Result"/> object in case the incoming queue request has been
        /// properly registered, or a negative object instead reporting the error that arose while forwarding the
        /// request.</returns>
        Result IController.Enqueue(File batchFile)
        {
            File targetFile;
            Result result = default;

            string batchExtension = string.Empty;
            Logger.DBG($"Requested to ENQUEUE a new Batch File [{batchFile.Path}]");

            TryOpenRegistryKey();
            // AutoLynx only handles a single type of file for now (as far as we know it), we check that the batchfile
            // is one that it will handle and warn the user it simple throw it in the queue.
            if (batchFile.GetExtension().TryUnpack(ref batchExtension, ref result))
            {
                string batchFilename = string.Empty;
                if (batchFile.Basename().TryUnpack(ref batchFilename, ref result))
                {

                    string currentFilter = string.Empty;
                    if (m_autolynxSettings.Read<string>("Filters").TryUnpack(ref currentFilter, ref result))
                    {

                        if (currentFilter != $"*{batchExtension}")
                        {
                            Logger.DBG($"AutoLynx is currently handling [{currentFilter}] which is invalid with " +
                                $"out target [*{batchExtension}]");
                            result = Error.AAERROR_INVALID_PARAM;
                        }

                        if (result.Ok())
                        {
                            string queueDir = string.Empty;
                            Folder autolynx = new(string.Empty);

                            if (m_autolynxSettings.Read<string>("QueueDir").TryUnpack(ref queueDir, ref result) &&
                                Processes.GetExecutablePath("AutoLynx").TryUnpack(ref autolynx, ref result))
                            {
                                // Copy the source batch file into AutoLynx's queue to schedule the execution of this
                                // batch once the latter terminates its current running job.
                                targetFile = new($"{autolynx.Path}/{queueDir}/{batchFilename}");

                                result = batchFile.Move(targetFile).Match(
                                    enqueued =>
                                    {
                                        Logger.DBG($"Now enqueuing the batch file [{batchFile.Path}] in AutoLynx's " +
                                            $"queue [{targetFile.Path}]");
                                        return Error.AAOK;
                                    },
                                    error =>
                                    {
                                        Logger.ERR($"Failure in moving the batch file [{batchFile.Path}] to its " +
                                            $"queuing position [{targetFile.Path}], the procedure returned\r\n" +
                                            $"the following result: {error}");
                                        return error;
                                    });
                            }
                            else
                            {
                                Logger.ERR($"Failure while retrieving the current queue directory from MassLynx, the " +
                                    $"procedure returned the following result: {result}");
                            }
                        }
                    }
                    else
                    {
                        Logger.ERR($"Failure while retrieving the current Filters registry key from MassLynx, the " +
                            $"procedure returned the following result: {result}");
                    }

                }
                else
                {
                    Logger.ERR($"Failure while retrieving the basename of the batch file [{batchFile.Path}], the " +
                        $"procedure returned the following result: {result}");
                }
            }
            else
            {
                Logger.ERR($"Failure while retrieving the extension of the batch file [{batchFile.Path}], the " +
                    $"procedure returned the following result: {result}");
            }

            return result;
        }

        /// <summary>
        /// Retrieves the MassLynx device features reported during the provisionning of the client, the client must
        /// already be running, hence this procedure ensures that before sending the information to monitor.
        /// </summary>
        /// <returns>Returns <c>false</c> in case the underlying controller has no knowledge of the client's features
        /// set, <c>true</c> otherwise.</returns>
        public override bool LoadFeatures()
        {
            bool result = m_features.Tools == null;
            if (result)
            {
                m_features = new()
                {
                    Tools = new()
                    {
                        new()
                        {
                            SerialNumber = SerialNumber,
                            Model = "MassLynx",
                            Type = "MassLynx",
                            Features = new()
                            {
                                new()
                                {
                                    Type = "lcmsAnalysis",
                                    Operations = null
                                }
                            }
                        }
                    }
                };
            }

            return m_features.Tools != null;
        }
    }
}
