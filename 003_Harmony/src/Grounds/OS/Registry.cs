/*
 * Wraps one registry key, given by its path below a root handle, with Open, Create, Read, Write
 * and Dispose, reporting each outcome through a Result error code instead of an exception.
 */
#if WINDOWS
using Microsoft.Win32;
#endif

namespace Harmony.Grounds.OS;

public sealed class Registry : IDisposable {

    /// Root keys the path can be opened below
    public enum Handle {
        HKLM,
        KEY_LOCAL_MACHINE = HKLM,
        KEY_USERS,
        CURRENT_USER,
    }

    private readonly string m_path;
    private RegistryKey? m_key;

    public Registry(string path)
    {
        m_path = path;
        m_key = null;
    }

    /// Opens the key below the handle; a prefix (such as a user SID) is put before the key's path
    public Result<_> Open(Handle handle, string? prefix = null, bool writable = false)
    {
        return Attach(handle, prefix, key => key.OpenSubKey(SubPath(prefix), writable));
    }

    /// Opens the key of the current user for writing, creating it when missing
    public Result<_> Create()
    {
        return Attach(Handle.CURRENT_USER, null, key => key.CreateSubKey(m_path, true));
    }

    public bool IsOpen()
    {
        return m_key != null;
    }

    public Result<T> Read<T>(string name)
    {
        if (m_key == null) {
            return Error.AAERROR_NOT_INITIALIZED;
        }
        try {
            object? value = m_key.GetValue(name);
            return value == null ? Error.AAERROR_NOT_FOUND : (T)Convert.ChangeType(value, typeof(T));
        } catch (Exception exception) {
            Logger.ERR($"Failure in reading the value [{name}] of the registry key [{m_path}] due to exception: {exception}");
            return Error.AAERROR_EXCEPTION;
        }
    }

    /// Reads every named value, failing on the first one that can't be read
    public Result<Dictionary<string, T>> ReadMultiple<T>(string[] names)
    {
        Dictionary<string, T> values = new Dictionary<string, T>();
        foreach (string name in names) {
            Result<T> value = Read<T>(name);
            if (value.Err()) {
                return value.Error;
            }
            values[name] = value.Value;
        }
        return values;
    }

    public Result<_> Write<T>(string name, T value) where T : notnull
    {
        if (m_key == null) {
            return Error.AAERROR_NOT_INITIALIZED;
        }
        try {
            m_key.SetValue(name, value);
            return new _();
        } catch (Exception exception) {
            Logger.ERR($"Failure in writing the value [{name}] of the registry key [{m_path}] due to exception: {exception}");
            return Error.AAERROR_EXCEPTION;
        }
    }

    public void Dispose()
    {
        m_key?.Dispose();
        m_key = null;
    }

    private string SubPath(string? prefix)
    {
        return string.IsNullOrEmpty(prefix) ? m_path : $"{prefix}\\{m_path}";
    }

    private Result<_> Attach(Handle handle, string? prefix, Func<RegistryKey, RegistryKey?> open)
    {
        Dispose();
        RegistryHive hive = handle switch {
            Handle.KEY_USERS => RegistryHive.Users,
            Handle.CURRENT_USER => RegistryHive.CurrentUser,
            _ => RegistryHive.LocalMachine,
        };
        try {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default)) {
                m_key = open(root);
            }
        } catch (Exception exception) {
            Logger.ERR($"Failure in opening the registry key [{SubPath(prefix)}] due to exception: {exception}");
            return Error.AAERROR_EXCEPTION;
        }
        return m_key == null ? Error.AAERROR_NOT_FOUND : new _();
    }
}
