/*
 * Loads a JSON settings file into an in-memory node tree and lets callers read, set and append
 * values through colon-separated paths such as "servers[1]:port". The tree is written back only
 * when CommitChanges is called. Every accessor first calls NavigateTo, which walks all path
 * segments but the last and returns the parent node, creating missing objects and arrays when
 * writing. The caller then applies the last segment itself, either as a plain key or as an array
 * index. Failures come back as Result values and are also written to the Logger as warnings or
 * errors.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Harmony.Grounds.FileSystem;
using System.Text.Json;
using File = Harmony.Grounds.FileSystem.File;

namespace Harmony.Grounds;

public class JSONFile
{
    /// <summary>
    /// File the tree was read from and the one CommitChanges writes to; it is kept even when
    /// reading failed, so a commit still targets it.
    /// </summary>
    private readonly File m_file;
    /// <summary>
    /// Root of the tree; it is an empty object when the file is missing, unreadable or not valid
    /// JSON, so lookups then report not found.
    /// </summary>
    private readonly JsonNode m_content;
    /// <summary>
    /// Matches a segment of the form name[digits], with group 1 the text before the bracket and
    /// group 2 the digits: "servers[12]" gives "servers" and "12". A plain "port" does not match
    /// and is used as an object key.
    /// </summary>
    private static readonly Regex m_accessorRegex = new Regex(@"^([^\[]*)\[(\d*)\]$", RegexOptions.Compiled);

    public JSONFile(File file)
    {
        // Starts as not found because a missing file skips the read entirely, and this value is
        // what makes the warning below appear in that case.
        Result<_> result = Error.AAERROR_NOT_FOUND;
        string content = string.Empty;
        m_content = new JsonObject();

        /* Read the file's content */
        if (file.Exists() && file.Read().TryUnpack(ref content, out result) == true)
        {
            try
            {
                // JsonNode.Parse throws on malformed text, which is caught below. It returns null
                // for the literal text null, which is recorded as an invalid parameter.
                JsonNode? parsed = JsonNode.Parse(content);
                if (parsed != null)
                {
                    m_content = parsed;
                }
                else
                {
                    result = Error.AAERROR_INVALID_PARAM;
                }
            }
            catch
            {
                result = Error.AAERROR_EXCEPTION;
            }
        }

        /* Log the result */
        if (result.Err() == true)
        {
            Logger.WRN($"Failure in opening JSONFile [{file.Path}], the procedure returned the following result: {result.Error}");
        }

        m_file = file;
    }

    /// <summary>
    /// Walks every segment except the last from the root and returns the node that should hold the
    /// last one. It passes that segment and its regex match back, so callers can tell a key from an
    /// indexed access. With createIfMissing, a value of the wrong kind is replaced and its content
    /// discarded: a non-array under an indexed segment becomes a new array, and a non-object under
    /// a plain segment becomes a new object. Without it, the first mismatch stops the walk, logs a
    /// warning and yields null. Example: "a:b[1]:c" on {} gives {"a":{"b":[null,{}]}} and returns
    /// the inner object with lastKey "c".
    /// </summary>
    private JsonNode? NavigateTo(string path, bool createIfMissing, out string lastKey, out Match lastMatch)
    {
        JsonNode? node = null;

        /* Split the path */
        string[] keys = path.Split(':');
        JsonNode current = m_content;
        bool found = true;

        /* Extract the last key */
        lastKey = keys[keys.Length - 1];
        lastMatch = m_accessorRegex.Match(lastKey);

        /* Reach the parent of the last key */
        for (int i = 0; found && i < keys.Length - 1; i++)
        {
            Match match = m_accessorRegex.Match(keys[i]);
            if (match.Success == true)
            {
                /* The key corresponds to an array access, deal accordingly */
                string key = match.Groups[1].Value;
                int index = int.Parse(match.Groups[2].Value);

                /* Check if the key exist in the current node, and if its value is a JSON array, otherwise makes it be one */
                if (current[key] is not JsonArray)
                {
                    if (createIfMissing == true)
                    {
                        current[key] = new JsonArray();
                    }
                    else
                    {
                        found = false;
                    }
                }

                if (found == true)
                {
                    /* Navigate to the corresponding object if it exist, otherwise expand the array */
                    current = current[key]!;
                    // An index equal to or past the count is out of range. With creation the array
                    // is padded with nulls up to and including that index, so index 3 on a
                    // two-element array adds two nulls.
                    if (index >= (current as JsonArray)!.Count)
                    {
                        if (createIfMissing == true)
                        {
                            while ((current as JsonArray)!.Count <= index)
                            {
                                (current as JsonArray)!.Add(null);
                            }
                        }
                        else
                        {
                            found = false;
                        }
                    }

                    if (found == true)
                    {
                        /* Check if the resulting node at that index is a JSON object, otherwise make the value one, note that by design of making the array,
                         * this part can only happen iff the array was already big enough */
                        if (current[index] is not JsonObject)
                        {
                            if (createIfMissing == true)
                            {
                                current[index] = new JsonObject();
                            }
                            else
                            {
                                found = false;
                            }
                        }

                        if (found == true)
                        {
                            current = current[index]!;
                        }
                    }
                }
            }
            else
            {
                /* Check if the key exist in the current node, and if its value is a JSON object, otherwise makes it be one */
                if (current[keys[i]] is not JsonObject)
                {
                    if (createIfMissing == true)
                    {
                        current[keys[i]] = new JsonObject();
                    }
                    else
                    {
                        found = false;
                    }
                }

                if (found == true)
                {
                    current = current[keys[i]]!;
                }
            }
        }

        if (found == true)
        {
            node = current;
        }
        else
        {
            Logger.WRN($"Failure in finding the Json path [{path}] on the file's content: a null object will be returned instead");
        }

        return node;
    }

    /// <summary>
    /// Converts through JsonValue.TryGetValue, which does not convert between JSON kinds, so a JSON
    /// string "5" read as int yields None. A successful result is wrapped by the implicit Optional
    /// conversion, which also turns a null result into None.
    /// </summary>
    private static Optional<T> TryGetValue<T>(JsonValue value)
    {
        Optional<T> optional = Optional<T>.None();
        if (value.TryGetValue<T>(out T? converted) == true)
        {
            optional = converted!;
        }
        return optional;
    }

    /// <summary>
    /// Writes value at path, building missing parents and overwriting whatever was there. For an
    /// indexed last segment the array is padded with nulls up to the index, so SetValue("list[2]",
    /// 5) on {} gives {"list":[null,null,5]}. value must not be null, since its runtime type is
    /// read to choose the conversion.
    /// </summary>
    public void SetValue<T>(string path, T value)
    {
        /* Navigate until the parent of the sought node, making up the nodes if required */
        JsonNode? current = NavigateTo(path, true, out string key, out Match match);

        if (current is not null)
        {
            if (match.Success == true)
            {
                /* Most ancient node is an array, dealing differently compared to jam up an object's value */
                string currentKey = match.Groups[1].Value;
                int index = int.Parse(match.Groups[2].Value);

                /* Navigate to the array, create it if needed */
                if (current[currentKey] is not JsonArray)
                {
                    current[currentKey] = new JsonArray();
                }
                current = current[currentKey]!;

                /* Expand the array if required */
                while ((current as JsonArray)!.Count <= index)
                {
                    (current as JsonArray)!.Add(null);
                }

                /* Imitate the JsonNode.Create<T> static method to allow primitives, JsonNode<T> is resolved at compile time, this pattern must be repeated
                 * everywhere across the file */
                if (true == value!.GetType().IsPrimitive || value is string || value is decimal)
                {
                    current[index] = JsonValue.Create(value);
                }
                else
                {
                    current[index] = JsonSerializer.SerializeToNode(value);
                }
            }
            else
            {
                if (true == value!.GetType().IsPrimitive || value is string || value is decimal)
                {
                    current[key] = JsonValue.Create(value);
                }
                else
                {
                    current[key] = JsonSerializer.SerializeToNode(value);
                }
            }
        }
        else
        {
            Logger.WRN("Failure in setting the Json value, this should never happen");
        }
    }

    /// <summary>
    /// Reads one value at path without changing the tree. A missing parent, or a missing key or
    /// JSON null under a plain key, gives AAERROR_NOT_FOUND. A value of the wrong kind, or one that
    /// does not convert to T, gives AAERROR_INVALID_PARAM and logs an error. For an indexed last
    /// segment every failure, including an index past the end, gives AAERROR_INVALID_PARAM without
    /// that error log.
    /// </summary>
    public Result<T> GetValue<T>(string path)
    {
        Result<T> returnValue;
        JsonNode? node = NavigateTo(path, false, out string key, out Match match);

        if (node != null)
        {
            if (match.Success == true)
            {
                /* Reached node is an array element entry */
                string arrayKey = match.Groups[1].Value;
                int index = int.Parse(match.Groups[2].Value);
                if (node[arrayKey] is JsonArray jsonArray && jsonArray.Count > index &&
                    jsonArray[index] is JsonValue value && TryGetValue<T>(value).IsSome(out T? converted) == true)
                {
                    returnValue = converted!;
                }
                else
                {
                    returnValue = Error.AAERROR_INVALID_PARAM;
                }
            }
            else
            {
                /* Reached node is a value */
                if (node[key] is JsonValue value && TryGetValue<T>(value).IsSome(out T? converted) == true)
                {
                    returnValue = converted!;
                }
                else if (node[key] == null)
                {
                    returnValue = Error.AAERROR_NOT_FOUND;
                }
                else
                {
                    returnValue = Error.AAERROR_INVALID_PARAM;
                    Logger.ERR($"Failure in converting the variable [{path}] into an object of type [{typeof(T)}]");
                }
            }
        }
        else
        {
            returnValue = Error.AAERROR_NOT_FOUND;
        }
        return returnValue;
    }

    /// <summary>
    /// Adds value to the end of the array at path, creating the array and its parents when missing.
    /// A plain last segment holding a non-array is replaced, so appending "x" to {"tags":"y"} gives
    /// {"tags":["x"]}. An indexed segment such as "rows[1]" treats element 1 as a nested array and
    /// appends into it, so {} becomes {"rows":[null,["x"]]}.
    /// </summary>
    public void AppendValue<T>(string path, T value)
    {
        /* Get the array to which inject the value */
        JsonNode? current = NavigateTo(path, true, out string key, out Match match);

        if (current is not null)
        {
            if (match.Success == true)
            {
                /* Most ancient node is an array, dealing differently compared to jam up an object's value */
                string currentKey = match.Groups[1].Value;
                int index = int.Parse(match.Groups[2].Value);

                /* Navigate to the array, create it if needed */
                if (current[currentKey] is not JsonArray)
                {
                    current[currentKey] = new JsonArray();
                }
                current = current[currentKey]!;

                /* Extend up the array if required */
                while ((current as JsonArray)!.Count <= index)
                {
                    (current as JsonArray)!.Add(null);
                }

                /* Navigate to the array, create it if need be */
                if (current[index] is not JsonArray)
                {
                    current[index] = new JsonArray();
                }

                /* Add the element */
                if (true == value!.GetType().IsPrimitive || value is string || value is decimal)
                {
                    ((JsonArray)current[index]!).Add(JsonValue.Create(value));
                }
                else
                {
                    ((JsonArray)current[index]!).Add(JsonSerializer.SerializeToNode(value));
                }
            }
            else
            {
                /* Navigate to the array, create it if need be */
                if (current[key] is not JsonArray)
                {
                    current[key] = new JsonArray();
                }

                /* Add the element */
                if (true == value!.GetType().IsPrimitive || value is string || value is decimal)
                {
                    ((JsonArray)current[key]!).Add(JsonValue.Create(value));
                }
                else
                {
                    ((JsonArray)current[key]!).Add(JsonSerializer.SerializeToNode(value));
                }
            }
        }
        else
        {
            Logger.ERR("Failure while appending a value into the Json's array, this should never happen");
        }
    }

    /// <summary>
    /// Converts every element into T and stops at the first one that fails. Scalars go through
    /// TryGetValue and objects through JsonSerializer.Deserialize. Any of these ends in
    /// AAERROR_INVALID_PARAM, and the items gathered so far are dropped: a scalar that does not
    /// convert, a JSON null, a nested array, or a deserialization that returns null or throws.
    /// Reading [1,2,"x"] as int stops at index 2.
    /// </summary>
    private static Result<List<T>> LoadArray<T>(JsonArray array)
    {
        /* Collect the array as either value or object, in the case of an object it has to be converted into its appropriate data type */
        Result<List<T>> result = Error.AAOK;
        List<T> values = new List<T>();

        /* Iterate over all the array's entry */
        for (int i = 0; result.Ok() == true && i < array.Count; i++)
        {
            if (array[i] is JsonValue value &&
                TryGetValue<T>(value).IsSome(out T converted) == true)
            {
                values.Add(converted);
            }
            else if (array[i] is JsonObject obj)
            {
                /* Make a try-catch to deal with the extremely rare cases throwing procedural exceptions (like parsing discrepancies between JSON and the structure being parsed to),
                 * otherwise the toplevel function (or any caller's one) might NOT use a try-catch to communicate its exception to the user */
                try
                {
                    Optional<T>.From(JsonSerializer.Deserialize<T>(obj)!).Switch(some: (some) => { values.Add(some); }, none: () => { result = Error.AAERROR_INVALID_PARAM; });
                }
                catch (System.Exception)
                {
                    result = Error.AAERROR_INVALID_PARAM;
                }
            }
            else
            {
                /* Handle the rare cases of a JSON array containing a JSON array directly */
                result = Error.AAERROR_INVALID_PARAM;
            }
        }

        if (result.Ok() == true)
        {
            result = values;
        }

        return result;
    }

    /// <summary>
    /// Reads the array at path, or, for an indexed last segment, the nested array stored at that
    /// index, and converts it with LoadArray. A missing parent gives AAERROR_NOT_FOUND, and a
    /// non-array at that place gives AAERROR_INVALID_PARAM. Only the plain-key branch logs errors.
    /// </summary>
    public Result<List<T>> GetArray<T>(string path)
    {
        Result<List<T>> output = Error.AAERROR_NOT_FOUND;
        JsonNode? node = NavigateTo(path, false, out string key, out Match match);

        if (node != null)
        {
            if (match.Success == true)
            {
                /* Reached node is an array element entry */
                string arrayKey = match.Groups[1].Value;
                int index = int.Parse(match.Groups[2].Value);
                if (node[arrayKey] is JsonArray jsonArray && jsonArray.Count > index &&
                    jsonArray[index] is JsonArray array)
                {
                    output = LoadArray<T>(array);
                }
                else
                {
                    output = Error.AAERROR_INVALID_PARAM;
                }
            }
            else
            {
                /* Reached object is an array */
                if (node[key] is JsonArray array)
                {
                    output = LoadArray<T>(array);
                    if (output.Err() == true)
                    {
                        Logger.ERR($"Failure in retrieving the array at [{path}]");
                    }
                }
                else
                {
                    output = Error.AAERROR_INVALID_PARAM;
                    Logger.ERR($"Failure in converting the variable [{path}] into an object of type [{typeof(T)}]");
                }
            }
        }
        return output;
    }

    /// <summary>
    /// Serializes the whole tree as compact, unindented JSON and returns the result of writing it
    /// to the file given at construction; until this call every change exists only in memory.
    /// </summary>
    public Result<_> CommitChanges()
    {
        return m_file.Write(m_content.ToJsonString());
    }
}
