/*
 * Gives JSON-mapped classes camelCase serialization, deserialization from strings or files, and
 * cloning by round trip, with failures reported through Result. DynamicConverter handles
 * polymorphism: it scans loaded assemblies for subclasses tagged with a discriminator property and
 * value, and when reading it builds the subclass whose value matches the payload. Before each
 * deserialization, ApplyNestedConverters walks the target's public properties and registers such a
 * converter for each marked property or element type, so nested objects and lists can resolve to
 * subclasses too.
 */
using Harmony.Grounds.FileSystem;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Harmony.Grounds;

public class JSON
{
    public string Serialize()
    {
        var options = new JsonSerializerOptions()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition =JsonIgnoreCondition.WhenWritingNull
        };
        // Passing the runtime type writes the subclass's own properties even when called through a
        // base reference. Null properties are left out.
        return JsonSerializer.Serialize(this, GetType(), options);
    }

    public static Result<T> Unserialize<T>(string payload) where T : JSON
    {
        Result<T> result;
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };
        // Converters are added for types found among T's properties. T gets one only if it appears
        // there, so the root is normally read as T itself.
        DynamicConverter<T>.ApplyNestedConverters(typeof(T), options);
        try
        {
            // A payload of "null" deserializes to null and is reported as an invalid parameter.
            // Malformed JSON throws and is reported as an exception.
            if (JsonSerializer.Deserialize<T>(payload, options) is T deserialized)
            {
                result = deserialized;
            }
            else
            {
                result = Error.AAERROR_INVALID_PARAM;
            }
        }
        catch (Exception exn)
        {
            Logger.ERR($"Unserialization failure for the JSON payload due to exception: {exn}");
            Logger.ERR($"{payload}");
            result = Error.AAERROR_EXCEPTION;
        }
        return result;
    }

    public static Result<T> Read<T>(File file) where T : JSON, new()
    {
        Result<T> result;
        var content = file.Read();
        if (content.Ok())
        {
            var options = new JsonSerializerOptions()
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            DynamicConverter<T>.ApplyNestedConverters(typeof(T), options);
            try
            {
                if (JsonSerializer.Deserialize<T>(content.Value, options) is T deserialized)
                {
                    result = deserialized;
                }
                else
                {
                    result = Error.AAERROR_INVALID_PARAM;
                }
            }
            catch (Exception exn)
            {
                Logger.ERR($"Unserialization failure while reading the file [{file}] due to exception: {exn}");
                result = Error.AAERROR_EXCEPTION;
            }
        }
        else
        {
            // A read failure is reported as an invalid parameter, not with the file's own error.
            result = Error.AAERROR_INVALID_PARAM;
        }
        return result;
    }

    public Result<T> Clone<T>() where T : JSON
    {
        // Copies by writing this object out and reading the text back as T. Null properties are
        // omitted from the text, so in the copy they take whatever value T's construction gives
        // them.
        return Unserialize<T>(Serialize());
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class JSONSubtype : Attribute
{
    public string Property { get; }
    public string Value { get; }

    public JSONSubtype(string property, string value)
    {
        Property = property;
        Value = value;
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class UseDynamicConversion : Attribute
{
    public Type TargetType { get; }

    public UseDynamicConversion(Type targetType)
    {
        TargetType = targetType;
    }
}

public class DynamicConverter<T> : JsonConverter<T> where T : JSON
{
    /// <summary>
    /// Built once per closed converter type on first use, keyed by discriminator property name,
    /// then discriminator value, then concrete type. Only a type's own tag counts, not one it
    /// inherits; two subtypes that declare the same property and value make ToDictionary throw
    /// during this initialization.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, Type>> m_mappings = LoadMappings();

    private static Dictionary<string, Dictionary<string, Type>> LoadMappings()
    {
        return AppDomain.CurrentDomain.GetAssemblies()
                                      .SelectMany(assembly => assembly.GetTypes())
                                      .Where(target => typeof(T).IsAssignableFrom(target) && !target.IsAbstract)
                                      .Select(target => new { Type = target, Attr = target.GetCustomAttribute<JSONSubtype>(false) })
                                      .Where(target => target.Attr != null)
                                      .GroupBy(target => target.Attr!.Property)
                                      .ToDictionary(data => data.Key, 
                                                    data => data.ToDictionary(entry => entry.Attr!.Value,
                                                                              entry => entry.Type));
    }

    public override T? Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        T? value = null;
        var deserialized = false;

        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // Works on a copy without this converter, so the fallback Deserialize<T> doesn't call back
        // into this same converter.
        var copy = new JsonSerializerOptions(options);
        copy.Converters.Remove(this);
        // Discriminator properties are tried in dictionary order, and the first one whose string
        // value is mapped decides the type; for example, {"kind":"circle"} becomes the class
        // mapped to "circle".
        for (var i = 0; !deserialized && (i < m_mappings.Count); i++)
        {
            if (root.TryGetProperty(m_mappings.ElementAt(i).Key, out var property))
            {
                if (property.GetString() is string subtype && m_mappings.ElementAt(i).Value.TryGetValue(subtype, out var target))
                {
                    ApplyNestedConverters(target, copy);
                    value = (T?)JsonSerializer.Deserialize(root.GetRawText(), target, copy);
                    deserialized = true;
                }
            }
        }
        // With no match, converters for T's nested properties are applied and the payload is read
        // as T itself.
        if (!deserialized)
        {
            ApplyNestedConverters(typeof(T), copy);
            value = JsonSerializer.Deserialize<T>(root.GetRawText(), copy);
        }
        return value;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // Uses the value's runtime type so a subclass's extra properties are written.
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }

    /// <summary>
    /// Looks at list, array and other class properties. A converter is added when the property or
    /// element type carries JSONSubtype or UseDynamicConversion, and at most one is added per
    /// converter type. Each type is walked once, so a type that refers back to itself ends the walk.
    /// </summary>
    public static void ApplyNestedConverters(Type type, JsonSerializerOptions options, HashSet<Type>? walked = null)
    {
        walked ??= new HashSet<Type>();
        if (!walked.Add(type))
        {
            return;
        }
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var property in properties)
        {
            var propertyType = property.PropertyType;
            if (propertyType.IsGenericType && (propertyType.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var elementType = propertyType.GetGenericArguments()[0];
                if (elementType.GetCustomAttribute<JSONSubtype>() != null ||
                    elementType.GetCustomAttribute<UseDynamicConversion>() != null)
                {
                    if (Activator.CreateInstance(typeof(DynamicConverter<>).MakeGenericType(elementType)) is JsonConverter converter && 
                        !options.Converters.Any(contained => contained.GetType() == converter.GetType()))
                    {
                        options.Converters.Add(converter);
                    }
                }
            }
            else if (propertyType.IsArray)
            {
                var elementType = propertyType.GetElementType();
                if (elementType != null &&
                    (elementType.GetCustomAttribute<JSONSubtype>() != null ||
                     elementType.GetCustomAttribute<UseDynamicConversion>() != null))
                {
                    if (Activator.CreateInstance(typeof(DynamicConverter<>).MakeGenericType(elementType)) is JsonConverter converter &&
                        !options.Converters.Any(contained => contained.GetType() == converter.GetType()))
                    {
                        options.Converters.Add(converter);
                    }
                }
            }
            else if (propertyType.IsClass && (propertyType != typeof(string)))
            {
                if (propertyType.GetCustomAttribute<JSONSubtype>() != null ||
                    propertyType.GetCustomAttribute<UseDynamicConversion>() != null)
                {
                    if (Activator.CreateInstance(typeof(DynamicConverter<>).MakeGenericType(propertyType)) is JsonConverter converter &&
                        !options.Converters.Any(contained => contained.GetType() == converter.GetType()))
                    {
                        options.Converters.Add(converter);
                    }
                }
                // Recurses into class properties whether they are marked or not, but never into
                // list or array element types.
                ApplyNestedConverters(propertyType, options, walked);
            }
        }
    }
}
