/*
 * Singleton hosted service that owns the IPC server and the registered API handlers, and exposes
 * itself through a static Instance. The constructor creates the working folder, sets up logging
 * and builds the IPC server. Bootstrap then starts a sub-service for each saved token file,
 * registers the web API handler and only then starts IPC. Teardown stops the IPC loop and waits
 * for it before running the base teardown. Handlers registered here also have their entries merged
 * into the IPC routing table.
 */
using Harmony.Application;

namespace Companion;

public sealed class Worker : Service, IDisposable
{
    /// <summary>
    /// Set in every constructor, so the most recently built Worker is the one IPCServer and
    /// InstantiateSubService reach.
    /// </summary>
    private static Worker? m_instance;
    private readonly IPCServer m_ipcServer;
    private readonly Folder m_workingFolder;
    private readonly Dictionary<string, IAPIHandler> m_APIHandlers;

    public static Worker? Instance { get => m_instance; }
    public IPCServer? IPC { get => m_ipcServer; }
    public Folder WorkingFolder { get => m_workingFolder; }

    public Worker(ILogger<Worker> logger) : base(logger)
    {
        m_instance = this;
        m_workingFolder = new Folder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalmeZo"));
        m_workingFolder.Create();
        Folder pd = new(Folder.PROGRAM_DATA.Path + "/Zaldalor-Masslynx/");
        // The logger is initialized and linked to the host logger only if this folder can be
        // created.
        if (pd.Create().Ok())
        {
            Logger.Instance.Initialize(pd.Path);
            Logger.Instance.SetSystemLogger(logger);
        }

        m_ipcServer = new IPCServer();
        m_APIHandlers = [];
    }

    /// <summary>
    /// Clears the static Instance and, if it pointed to a different Worker, disposes that one too.
    /// It then disposes the IPC server and every handler.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        if (m_instance != null)
        {
            Worker instance = m_instance;
            m_instance = null;
            if (!ReferenceEquals(instance, this)) instance.Dispose();
        }
        m_ipcServer.Dispose();
        foreach (IAPIHandler handler in m_APIHandlers.Values)
            handler.Dispose();
        m_APIHandlers.Clear();
    }

    /// <summary>
    /// A token whose Model matches the literal gets the controller type, and any other Model gets
    /// the client type. Both go through Instance rather than this.
    /// </summary>
    internal async Task<Result> InstantiateSubService(ZaldaLor.Payloads.AuthenticationToken token)
    {
        if (token.Model == "MassLynx")
        {
            return await Instance.RegisterSubService(new MassLynx.ControllerZaldalor(token));
        }
        else
        {
            return await Instance.RegisterSubService(new ZaldaLor.Client(token));
        }
    }

    /// <summary>
    /// Accepts only the one literal kind and only once. A duplicate or unknown kind returns
    /// AAERROR_INVALID_PARAM. The handler is stored only if all its entries merged into the IPC
    /// table.
    /// </summary>
    internal Result InstantiateWebAPIHandler(string kind)
    {
        Result result = Error.AAERROR_INVALID_PARAM;
        if (!m_APIHandlers.ContainsKey(kind))
        {
            if (kind == "MassLynx")
            {
                IAPIHandler handler = new MassLynx.APIHandler();
                if ((result = m_ipcServer.AddNewHandler(handler)).Ok())
                {
                    m_APIHandlers[kind] = handler;
                }
            }
            else
            {
                Logger.ERR($"Unexpected API of kind [{kind}] cannot be instantiated");
            }
        }
        else
        {
            Logger.ERR($"API Handler of kind [{kind}] already instantiated");
        }
        return result;
    }

    internal Dictionary<string, IAPIHandler> GetAPIHandlers()
    {
        // Returns the live dictionary, not a copy, so callers see later registrations.
        return m_APIHandlers;
    }

    protected override async Task<Result> Bootstrap()
    {
        Logger.DBG("  _                 _       _                        ");
        Logger.DBG(" | |               | |     | |                       ");
        Logger.DBG(" | |__   ___   ___ | |_ ___| |_ _ __ __ _ _ __       ");
        Logger.DBG(" | '_ \\ / _ \\ / _ \\| __/ __| __| '__/ _` | '_ \\  ");
        Logger.DBG(" | |_) | (_) | (_) | |_\\__ \\ |_| | | (_| | |_) |   ");
        Logger.DBG(" |_.__/ \\___/ \\___/ \\__|___/\\__|_|  \\__,_| .__/ ");
        Logger.DBG("                                         | |         ");
        Logger.DBG("                                         |_|          ");
        Logger.DBG("Application is warming up");

        Result result;
        List<File> authenticationTokens = [];

        Folder tokenFolder = new(WorkingFolder.Path + "/tokens");
        tokenFolder.Create();
        // If the token files cannot be listed, nothing is started and the IPC server stays down.
        if (tokenFolder.GetFiles("*.xml").TryUnpack(ref authenticationTokens, out result))
        {
            // Instantiate a client for each token found
            // and register it as a sub-service; a client that fails does not keep the others from starting.

            for (int i = 0; i < authenticationTokens.Count; ++i)
            {
                ZaldaLor.Payloads.AuthenticationToken token = new();
                // A token that fails to read leaves result as the read error, which is logged. The
                // loop moves on, and result is overwritten at 554, so token failures never fail
                // Bootstrap.
                if (JSON.Read<ZaldaLor.Payloads.AuthenticationToken>(authenticationTokens[i]).TryUnpack(ref token, out result))
                {
                    result = await InstantiateSubService(token);
                }
                if (result.Err()) Logger.ERR($"Failure while starting up the ZaldaLor client of [{authenticationTokens[i].Path}], the procedure returned the following result: {result}");
            }

            result = InstantiateWebAPIHandler("MassLynx");
            // IPC starts only after the handler's entries are in the routing table, so the loop
            // never sees the table being filled.
            if (result.Ok()) result = m_ipcServer.Start();
            else Logger.ERR($"Failure while starting up all the ZaldaLor clients, the procedure returned the following result: {result}");
        }
        else
        {
            Logger.ERR($"Failure in retrieving the authtokens of the application, the procedure returned the following result: {result}");
        }

        return result;
    }

    protected override async Task<Result> Teardown()
    {
        Result result = Error.AAOK;

        // After this, IPC gone
        Logger.INF("Now starting Teardown process of the application");
        // Kill asks the loop to stop and Join waits for it. The loop checks between waits, so Join
        // returns once the current wait or message finishes.
        IPC!.Kill(); IPC!.Join();

        await base.Teardown();

        return result;
    }
}
