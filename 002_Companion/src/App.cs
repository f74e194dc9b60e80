/*
 * Runs the tray application: App builds the main window, tray menu, web API and a pipe server, and
 * tears them down on a confirmed exit. InterfaceIPC is a background Runnable serving the per-user
 * pipe that Program uses as a client. It answers "show" and deep-link key requests, and triggers
 * window display through OnShow, which App assigns so that it posts onto the UI thread. On exit,
 * the service is first asked to reset MassLynx using the user's SID and leftover AutoLynx
 * processes are stopped. Then the pipe server, tray and web API are shut down and everything is
 * disposed once.
 */
using System;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Companion.SharedErrors;
using Companion.SharedPayloads;
using Companion.UI;
using Companion.UI.Component;
using Harmony.Grounds;
using Harmony.Grounds.OS;
using Harmony.Network;

namespace Companion;

/**
 * The InterfaceIPC is a basic thread executing a pretty simple peculiar job: it create a server for the GUI's IPC connection, and once the "show" message is received will trigger the callback OnShow, and return "ok"
 * A message starting with the application folder name is handled as a deep link creating a new key.
 * If any other kind of message is received, it will log it as a warning with its content and ignore it.
 */
internal class InterfaceIPC : Runnable {
    private readonly Factory m_factory;
    private readonly PipeServer m_ipcServer;

    internal Action OnShow {
        get; set;
    }

    internal InterfaceIPC() {
        m_factory = new();
        m_factory.RegisterImplementation<IIPCServer, NamedPipeServer>(( object[] args ) => true);
        // The pipe name must match the one Program's client uses, which scopes the handoff to the
        // current Windows user name.
        m_ipcServer = new(
            m_factory
            , $"companion-webapi-{Environment.UserName}"
            , 1
            , false
        );
        // Left null until App assigns it; Job checks for null before every call.
        OnShow = null!;
    }

    protected override void Dispose(bool disposing) {
        if(disposing) {
            m_ipcServer.Dispose();
            m_factory.Dispose();
        }
        base.Dispose( disposing );
    }

    protected override async Task Job() {
        (Guid, string) request = (Guid.Empty, string.Empty);
        Logger.INF( $"Application's GUI IPC server is now up and running" );
        while(IsKillRequired() == false) {
            // Start is called again on every pass of the loop, before each payload.
            var status = m_ipcServer.Start();
            if(status.Ok()) {
                if(m_ipcServer.WaitNextPayload( -1 ).TryUnpack( ref request, ref status )) {
                    // Any payload not handled below is answered "err".
                    string response = "err";
                    if(request.Item2 == "show") {
                        // Without a handler, "show" is answered "err", so Program's client falls
                        // through to its error box.
                        if(OnShow != null) {
                            OnShow();
                            response = "ok";
                        }
                    } else if(request.Item2.StartsWith( ApplicationRegistry.Instance.Read<string>("ApplicationFolderName").UnpackOr( "Zaldalor-Masslynx" ) )) {
                        await SecretManager.Instance.CreateNewKeyFromDeepLink( request.Item2 );
                        if(OnShow != null) {
                            OnShow();
                        }
                        response = "ok";
                    } else {
                        Logger.WRN( $"Unexpected incoming payload to the companion-webapi IPC server is going to be ignored: [{request.Item2}]" );
                    }
                    m_ipcServer.SendPayload( request.Item1, response );
                } else if(IsKillRequired() == false) {
                    Logger.WRN( $"Failure while awaiting the next incoming payload, we'll retry in a while. {status}" );
                    // Pausing avoids a tight loop while the pipe keeps failing.
                    Harmony.Grounds.Timer.Sleep( 5000 );
                }
            } else if(IsKillRequired() == false) {
                Logger.WRN( $"Failure in starting the application's GUI IPC server (we'll retry in a while): {status}" );
                Harmony.Grounds.Timer.Sleep( 5000 );
            }
        }
        Logger.INF( $"Application's GUI IPC server is now terminated" );
        await Task.Run(() => { });
    }
}

public sealed class App : Avalonia.Application, IDisposable {
    private readonly InterfaceIPC m_ipcServer;
    private readonly TrayIcon m_tray;
    private bool m_disposed;

    public App() {
        m_ipcServer = new();
        m_tray = new() {
            ToolTipText = "Waters MassLynx Web API",
            Icon = UI.Resources.IconApplication,
        };
        m_disposed = false;
    }

    public void Dispose() {
        // The flag makes repeated calls harmless; both the lifetime Exit handler and
        // TerminateApplication reach this method.
        if(!m_disposed) {
            Logger.DEV( "App GUI's instance about to get Disposed" );
            m_tray.Dispose();

            m_ipcServer.Dispose();
            WebAPI.Instance.Dispose();
            // Instance returns the shared Registry, so this closes the registry key used by later
            // reads.
            ApplicationRegistry.Instance.Dispose();
            m_disposed = true;
            Logger.DEV( $"GUI instance has been fully Disposed" );
        }
    }

    override public void Initialize() {
        Style.Load( this );
    }

    private void OnOpen( object? sender, EventArgs arguments ) {
        // bring back window
        if(this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow is Window window) {
            window.Show();
            window.WindowState = WindowState.Normal;
            window.Activate();
        }
    }

    [Harmony.Grounds.Tools.AsyncVoidMethod]
    async private void OnExit( object? sender, EventArgs arguments ) {
        if(this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
            if(desktop.MainWindow is Window window) {
                ConfirmationWindow confirmation = new( "Confirm exit", "Are you sure you want to exit the application ?[br][br]This will also [b][color=Red]TERMINATES[/color][/b] any ongoing MassLynx process and [b]abort[/b] all queued sample analysis" );
                window.Show(); // Avoid windows not triggering if another window is bloating its IsModal flag
                window.WindowState = WindowState.Normal;
                window.Activate();
                // Declining closes the dialog and leaves everything running.
                if((await confirmation.ShowDialog<bool>( window ))) {
                    Logger.INF( $"The user confirmed he wanted to exit the application, time to teardown everything and shutdown the app" );
                    await TerminateApplication();
                    desktop.Shutdown();
                }
            } else {
                Logger.WRN( $"The MainWindow instance is null, this is quite bad: what are we supposed to do now ? Let's try and terminate the app" );
                await TerminateApplication();
                desktop.Shutdown();
            }
        }
    }

    private async Task TerminateApplication() {
        // Off Windows the owner's user ID stands for the SID, as in the other MassLynx requests.
        // Stays empty if it cannot be read, and is sent as-is.
        string owner = string.Empty;
        if(OperatingSystem.IsWindows()) {
            try {
                SecurityIdentifier? user = WindowsIdentity.GetCurrent().User;
                if(user != null) {
                    owner = user.Value;
                }
            } catch(Exception issue) {
                Logger.ERR($"Critical failure while loading the user's SID for registry access: {issue}");
            }
        } else {
            owner = Processes.GetProcessOwnerID( System.Diagnostics.Process.GetCurrentProcess().ProcessName ).UnpackOr( string.Empty );
        }
        Logger.INF( $"About to terminate the GUI application, MassLynx controller will now get reset" );
        // The reset is requested before the web API is stopped below, since the request goes
        // through it.
        var reply = await WebAPI.Instance.SendToService<SharedErrors.Error>(new ServiceRequest() {
            Type = "masslynx.reset",
            Content = owner
        } );
        // Three outcomes are logged: a successful reply, a transport error, or a reply whose Error
        // reports failure, shown in its HTTP form.
        if(reply.Ok() && reply.Value.WasSuccessful()) {
            Logger.DEV( "MassLynx queue has been aborted successfully" );
        } else if(reply.Err()) {
            Logger.WRN( $"Failure while asking the service to terminate MassLynx: {reply}" );
        } else {
            Logger.WRN( $"Internal failure while asking the service to terminate MassLynx: {reply.Value.ToHTTP()}" );
        }

        // Because terminating MassLynx is like slapping the service's face, it can get slighly angry and forget to teardown its children to MassLynx: AutoLynx
        if(Harmony.Grounds.OS.Processes.IsRunning( "AutoLynx" )) {
            Harmony.Grounds.OS.Processes.Stop( "AutoLynx", 1000 );
        }

        // Shutdown order: stop the pipe loop, hide the tray and stop the web API, and only then
        // dispose what they hold.
        m_ipcServer.Kill();
        m_tray.IsVisible = false;
        Logger.DEV( "WebAPI is going to be shutdown" );
        await WebAPI.Instance.Stop();
        Dispose();
        Logger.INF( $"Application has been fully terminated, about to shutdown" );
    }

    private NativeMenu BuildTrayMenu() {
        var menu = new NativeMenu();
        var openItem = new NativeMenuItem( "Open" );
        var exitItem = new NativeMenuItem( "Exit" );

        openItem.Click += OnOpen;
        exitItem.Click += OnExit;

        menu.Items.Add( openItem );
        menu.Items.Add( exitItem );
        return menu;
    }

    /// <summary>
    /// Startup order matters for OnShow: it is assigned only after the pipe server is running, and
    /// until then "show" gets "err".
    /// </summary>
    override public void OnFrameworkInitializationCompleted() {
        if(this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
            string[] args = desktop.Args ?? [];
            desktop.MainWindow = new MainWindow( WebAPI.Instance.URI );
            m_tray.Menu = BuildTrayMenu();
            m_tray.IsVisible = true;
            WebAPI.Instance.Start();
            m_ipcServer.Run();
            // The IPC job runs off the UI thread, so window calls are posted to the dispatcher.
            m_ipcServer.OnShow = () => Dispatcher.UIThread.Post( () => {
                desktop.MainWindow.Show();
                desktop.MainWindow.WindowState = WindowState.Normal;
                desktop.MainWindow.Activate();
            } );
            // The first command-line argument is treated as a deep link for a new key, handled on
            // the UI thread after startup.
            if(args.Length > 0) {
                Dispatcher.UIThread.Post(async () => {
                    await SecretManager.Instance.CreateNewKeyFromDeepLink( args[0] );
                });
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}
