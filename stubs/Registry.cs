/*
 * Stand-in for the Windows registry, built only off Windows: each key is a folder below the
 * folder named by the REGISTRY_ROOT environment variable (by default <CommonApplicationData>/registry),
 * one folder per hive (the current user's being Users/<user ID>), and its values are kept as
 * name=value lines in the file "values" there.
 * It offers the few members of Microsoft.Win32.RegistryKey that Harmony.Grounds.OS.Registry calls.
 */
namespace Harmony.Grounds.OS;

internal enum RegistryHive { CurrentUser, LocalMachine, Users }

internal enum RegistryView { Default }

internal sealed class RegistryKey : IDisposable {
    private readonly string m_folder;
    private readonly bool m_writable;

    private RegistryKey(string folder, bool writable)
    {
        m_folder = folder;
        m_writable = writable;
    }

    private string ValuesPath => System.IO.Path.Combine(m_folder, "values");

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
    {
        string root = Environment.GetEnvironmentVariable("REGISTRY_ROOT") ??
                      System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "registry");
        // As on Windows, the current user's hive is the one under its ID (SID there) in Users
        string folder = hive == RegistryHive.CurrentUser ? System.IO.Path.Combine("Users", Processes.GetUserID(Environment.ProcessId)) : hive.ToString();
        return new RegistryKey(System.IO.Path.Combine(root, folder), false);
    }

    private string Below(string name) => System.IO.Path.Combine(m_folder, name.Replace('\\', '/'));

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        return System.IO.Directory.Exists(Below(name)) ? new RegistryKey(Below(name), writable) : null;
    }

    public RegistryKey CreateSubKey(string name, bool writable)
    {
        System.IO.Directory.CreateDirectory(Below(name));
        return new RegistryKey(Below(name), writable);
    }

    private Dictionary<string, string> Values()
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        if (System.IO.File.Exists(ValuesPath)) {
            foreach (string line in System.IO.File.ReadAllLines(ValuesPath)) {
                string[] words = line.Split('=', 2);
                if (words.Length == 2) {
                    values[words[0]] = words[1];
                }
            }
        }
        return values;
    }

    public object? GetValue(string name)
    {
        return Values().TryGetValue(name, out string? value) ? value : null;
    }

    public void SetValue(string name, object value)
    {
        if (!m_writable) {
            throw new UnauthorizedAccessException($"The registry key [{m_folder}] was not opened for writing");
        }
        Dictionary<string, string> values = Values();
        values[name] = Convert.ToString(value) ?? string.Empty;
        System.IO.File.WriteAllLines(ValuesPath, values.Select(pair => $"{pair.Key}={pair.Value}"));
    }

    public void Dispose()
    {
    }
}
