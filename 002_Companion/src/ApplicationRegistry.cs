/*
 * Provides lazily created, process-wide access to the current user's SOFTWARE\ZaldaLor\Masslynx
 * registry key. It also derives the shared ProgramData folder from that key's
 * ApplicationFolderName value.
 */
using System;
using Harmony.Grounds;
using Harmony.Grounds.FileSystem;
using Harmony.Grounds.OS;

namespace Companion;

public sealed class ApplicationRegistry : IDisposable {
    private readonly Registry m_registry;

    public static Registry Instance {
        get {
            // Instance hands out the Registry itself, so callers that dispose it close the key
            // rather than this wrapper.
            return m_instance.Value.m_registry;
        }
    }

    private ApplicationRegistry() {
        m_registry = new Registry( @"SOFTWARE\ZaldaLor\Masslynx" );
        // A failed open is only logged; later reads then rely on their UnpackOr defaults.
        var opening = m_registry.Open( Registry.Handle.CURRENT_USER, null, true );
        if(opening.Err()) {
            Logger.EMG( $"Failure in opening the ZaldaLor\\MassLynx registry key, the application will probably not work properly ! {opening}" );
        }
    }

    public void Dispose() {
        m_registry.Dispose();
        m_instance.Dispose();
    }

    static public Folder GetSharedFolder() {
        string programDataFolderPath = Folder.PROGRAM_DATA.Path;
        // For example, with no value stored this yields <ProgramData>/Zaldalor-Masslynx/Shared/.
        string appName = Instance.Read<string>("ApplicationFolderName").UnpackOr( "Zaldalor-Masslynx" );
        return new( $"{programDataFolderPath}/{appName}/Shared/" );
    }

    static readonly SingletonInstance<ApplicationRegistry> m_instance = new( () => new() );
}
