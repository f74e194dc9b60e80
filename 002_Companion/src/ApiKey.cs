/*
 * JSON-serialisable record of one API key. Required members force every initializer to set the
 * name, both keys and both timestamps, which are held as strings.
 */
using Harmony.Grounds;

namespace Companion;

public class ApiKey: JSON {
    public required string Name {
        get;
        set;
    }

    public required string AccessKey {
        get; set;
    }

    public required string SecretKey {
        get; set;
    }

    public required string Creationtimestamp {
        get; set;
    }

    public required string LastUsageTimestamp {
        get; set;
    }
}
