using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WatermarkDesktop.Models;

/// <summary>
/// Lets DeepClone pass over members that do not survive JSON (Avalonia brushes, font families, bitmaps):
/// they are written as null and read back as their default, instead of failing the whole clone.
/// </summary>
public class SafeConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.Assembly.GetName().Name?.StartsWith("Avalonia") == true && !typeToConvert.IsValueType && !typeToConvert.IsEnum;

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(NullConverter<>).MakeGenericType(typeToConvert))!;

    private class NullConverter<T> : JsonConverter<T>
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            reader.Skip();
            return default;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => writer.WriteNullValue();
    }
}
