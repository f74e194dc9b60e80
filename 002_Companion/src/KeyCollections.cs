/*
 * JSON wrapper holding the stored API keys as one list.
 */
using System.Collections.Generic;
using Harmony.Grounds;

namespace Companion;

class KeyCollections : JSON {
    public required List<ApiKey> Content {
        get; set;
    }
}
