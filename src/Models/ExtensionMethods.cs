/*
 * Copies an object by serializing it to JSON and reading it back as a new instance of the same
 * type, using one fixed set of serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WatermarkDesktop.Models;

public static class ExtensionMethods
{
    public static T DeepClone<T>(T source)
    {
        // Default-valued members and read-only properties are left out of the JSON, so the copy
        // holds only what fields and setters can restore.
        JsonSerializerOptions options = new()
        {
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
            IncludeFields = true,
            IgnoreReadOnlyProperties = true,
            PropertyNameCaseInsensitive = true
        };
        options.Converters.Add(new SafeConverter());

        string jsonString = JsonSerializer.Serialize(source, options);
        return JsonSerializer.Deserialize<T>(jsonString, options)!;
    }
}
