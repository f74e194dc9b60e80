/*
 * Reads an INI file into a map from section to key to value, and converts stored strings to the
 * requested type on lookup. GetValue only sees what the last Parse stored. Keys that appear before
 * any section header go under "Global". Parsing stops at the first error and logs the file path
 * and line number.
 */
using Harmony.Grounds.FileSystem;

namespace Harmony.Grounds;

public sealed class IniFile
{
    private readonly File m_file;
    private Dictionary<string, Dictionary<string, string>> m_content;

    public IniFile(File file)
    {
        m_file = file;
        m_content = new Dictionary<string, Dictionary<string, string>>();
    }

    public Result<_> Parse(bool caseSensitive, bool allowDuplicates)
    {
        Result<_> result;
        // Case-insensitive mode uses ordinal ignore-case matching for both section names and keys.
        IEqualityComparer<string> comparer = caseSensitive ? EqualityComparer<string>.Default : StringComparer.OrdinalIgnoreCase;
        m_content = new Dictionary<string, Dictionary<string, string>>(comparer);
        // Unpack copies the read error into result, so a read failure is what Parse returns.
        if (m_file.ReadLines().Unpack(out result).IsSome(out string[] lines))
        {
            var section = "Global";
            var current = new Dictionary<string, string>(comparer);
            for (var i = 0; result.Ok() && (i < lines.Length); i++)
            {
                var line = lines[i].Trim();
                if (IsIgnorableLine(line))
                {
                    continue;
                }

                // A header closes the section being built. The first header stores the collected
                // "Global" entries, even when there are none, and a repeated section name sets an
                // error that ends the loop.
                if (IsSection(line))
                {
                    if (!m_content.TryAdd(section, current))
                    {
                        Logger.ERR($"Failure in parsing the .ini file [{m_file.Path}], the section [{section}] at line #{i + 1} is already defined");
                        result = Error.AAERROR_INVALID_PARAM;
                    }
                    else
                    {
                        current = new Dictionary<string, string>(comparer);
                    }
                    // Only the outer brackets are removed, so "[ net ]" gives the section name "
                    // net ".
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }

                // Splits at the first '=' only, so "url=a=b" gives key "url" and value "a=b". A
                // line with no '=' or an empty key is rejected.
                var words = line.Split('=', 2);
                if ((words.Length == 2) && !string.IsNullOrEmpty(words[0].Trim()))
                {
                    if (!current.TryAdd(words[0].Trim(), words[1].Trim()))
                    {
                        if (allowDuplicates)
                        {
                            current[words[0].Trim()] = words[1].Trim();
                        }
                        else
                        {
                            Logger.ERR($"Failure in parsing the .ini file [{m_file.Path}], the key [{words[0].Trim()}] at line #{i + 1} is already defined" +
                                       $" in the section [{section}]");
                            result = Error.AAERROR_INVALID_PARAM;
                        }
                    }
                }
                else
                {
                    Logger.ERR($"Failure in parsing the .ini file [{m_file.Path}], the line #{i + 1} isn't properly formatted");
                    result = Error.AAERROR_INVALID_PARAM;
                }
            }
            // The last section is stored only after the loop, because no later header closes it.
            if (result.Ok() && !m_content.TryAdd(section, current))
            {
                Logger.ERR($"Failure in parsing the .ini file [{m_file.Path}], the section [{section}] is already defined");
                result = Error.AAERROR_INVALID_PARAM;
            }
        }
        else
        {
            Logger.ERR($"Failure while reading the .ini file [{m_file.Path}]: {result}");
        }
        return result;
    }

    private static bool IsSection(string line)
    {
        return (line.Length >= 3) && line.StartsWith('[') && line.EndsWith(']');
    }

    private static bool IsIgnorableLine(string line)
    {
        return line.StartsWith(';') || line.StartsWith('#') || string.IsNullOrEmpty(line);
    }

    public Result<T> GetValue<T>(string section, string key)
    {
        var result = Result<T>.Err(Error.AAERROR_NOT_FOUND);
        // A null or empty section name means the entries that came before any header.
        if (string.IsNullOrEmpty(section))
        {
            section = "Global";
        }
        if (m_content.TryGetValue(section, out var content) && content.TryGetValue(key, out var value))
        {
            try
            {
                // The stored string is converted to T, for example "42" to the int 42 and "0.6" to
                // 0.6 whatever the machine's culture. A failed
                // conversion is reported as an invalid parameter rather than as not found.
                result = (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Logger.ERR($"Failure while retrieving the ini value [{section}.{key}], it exists but couldn't be converted into [{typeof(T)}]");
                result = Error.AAERROR_INVALID_PARAM;
            }
        }
        else
        {
            Logger.ERR($"Failure while retrieving the ini value [{section}.{key}]: {result}");
        }
        return result;
    }
}
