/*
 * Starts the tray GUI only when it can hold an exclusive lock on gui.lock in the shared folder,
 * and keeps that lock for the whole Avalonia run. When the lock is held elsewhere, or the data
 * folder cannot be created, it connects to the per-user pipe and sends a command to the running
 * copy instead. Only an "ok" reply ends quietly; anything else shows a native error box.
 * BuildAvaloniaApp picks the Windows renderer from an environment variable, then configuration,
 * then software.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Win32;
using Companion.UI;
using Harmony.Application;
using Harmony.Grounds;
using Harmony.Grounds.FileSystem;
using Harmony.Network;
using System.Runtime.InteropServices;

namespace Companion;

static internal class Program {
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr address, string text, string caption, uint type);

    [STAThread]
    public static void Main(string[] args) {
        FileStream? lockStream = null;
        string appName = ApplicationRegistry.Instance.Read<string>("ApplicationFolderName").UnpackOr( "Zaldalor-Masslynx" );

        string lockFilePath = $"{ApplicationRegistry.GetSharedFolder().Path}/gui.lock";
        // This flag ends up true when this process should try the pipe handoff.
        // It is cleared only after a full UI run or after the running copy answers "ok".
        var handOffToRunningCopy = true;
        try {
            // FileShare.None makes a second open of the same file throw IOException while this
            // stream is alive, which routes later launches to the catch below.
            lockStream = new FileStream(lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

            Folder dataFolderPath = new($"{Folder.APP_DATA.Path}/{appName}/");
            // If the data folder cannot be created, nothing is started and the flag stays true, so
            // the pipe handoff is attempted too.
            if(dataFolderPath.Create().Ok()) {
                Logger.Instance.Initialize(dataFolderPath.Path);
                Logger.DEV( "BOOTSTRAP" );

                AppBuilder avaloniaApp = BuildAvaloniaApp();
                // The App and its lifetime exist only once the builder is set up.
                avaloniaApp.AfterSetup( builder => {
                if(builder.Instance is App app) {
                    if(app.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime) {
                        // Lets the App release its tray, pipe server and web API when the desktop
                        // lifetime exits; App.Dispose ignores repeat calls.
                        lifetime.Exit += ( _, _ ) => app.Dispose();
                    }
                }
                } );
                try {
                    avaloniaApp.StartWithClassicDesktopLifetime(args);
                } catch(Exception issue) {
                    Logger.EMG( $"Critical failure during the runtime of the application: {issue}" );
                    if(avaloniaApp.Instance is App instance) {
                        instance.Dispose();
                    }
                }

                handOffToRunningCopy = false;
                Logger.DEV( "TEARDOWN" );
            }
        } catch(IOException) {
            //bundle is already running
        } finally {
            lockStream?.Dispose();
        }
        if(handOffToRunningCopy) {
            try {
                using Factory factory = new();
                factory.RegisterImplementation<IIPCClient, NamedPipeClient>(( object[] args ) => true);
                using PipeClient ipcClient = new(
                        factory
                        , $"companion-webapi-{Environment.UserName}"
                );
                // The first argument, if any, is forwarded as the command; otherwise the running
                // copy is just asked to show its window.
                string command = ( args.Length > 0 ) ? args[0] : "show";
                if(ipcClient.Start( 750, false ).Ok()) {
                    // Only the exact reply "ok" counts; a failed call unpacks to an empty string
                    // and keeps the fallback.
                    if(ipcClient.SendRecv( command, 250 ).GetAwaiter().GetResult().UnpackOr( string.Empty ) == "ok") {
                        handOffToRunningCopy = false;
                    }
                }
            } catch(Exception) {
                //We silently ignore any exception : we going to enter the failure logic below
            }
        }
        if(handOffToRunningCopy) {
            string message = $"Another instance of the application is already running on this system, only one instance at the time can be running.{Environment.NewLine}Please close the other instance before trying again.";
            if(OperatingSystem.IsWindows()) {
                MessageBox(IntPtr.Zero, message, "Waters MassLynx Web API", 0x10);
            } else {
                Console.Error.WriteLine( message );
            }
        }
    }
    static public AppBuilder BuildAvaloniaApp() {
        // The environment variable wins over configuration. For example,
        // AVALONIA_RENDER_MODE=vulkan gives Vulkan whatever configuration says, while "Vulkan"
        // (differently cased) or any unknown value falls back to Software.
        string rendering = Environment.GetEnvironmentVariable( "AVALONIA_RENDER_MODE" ) ?? Configuration.GetValue<string>( "Configuration:UI:Rendering" ).UnpackOr( "software" );
        IReadOnlyList<Win32RenderingMode> renderer = rendering switch {
            "software" => [Win32RenderingMode.Software],
            "directx" => [Win32RenderingMode.AngleEgl],
            "vulkan" => [Win32RenderingMode.Vulkan],
            "opengl" => [Win32RenderingMode.Wgl],
            _ => [Win32RenderingMode.Software],
        };
        AppBuilder builder = AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .With( new Win32PlatformOptions { RenderingMode = renderer } )
                .LogToTrace();
        return builder;
    }
}
