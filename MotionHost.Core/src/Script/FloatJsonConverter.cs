/*
 * Newtonsoft.Json converter for float and double values that rounds to a fixed number of decimal
 * places when writing and converts back when reading.
 */
using System;
using Newtonsoft.Json;

namespace MotionHost.Core.Script;

/// <summary>
/// 保留 N 位小数，把 0.1000000014901161 输出为 0.1。
/// </summary>
public class FloatJsonConverter(int decimalPlaces) : JsonConverter {
    private readonly int _decimalPlaces = decimalPlaces;

    public override bool CanConvert(Type objectType) => objectType == typeof(double) || objectType == typeof(float);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) {
        if (value == null) writer.WriteNull();
        else writer.WriteValue(Math.Round(Convert.ToDouble(value), _decimalPlaces));
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer) {
        if (reader.Value == null) return null;

        // Nullable targets such as float? are read as their underlying type, and a null token
        // gives null.
        var targetType = Nullable.GetUnderlyingType(objectType) ?? objectType;
        return targetType == typeof(float) ? Convert.ToSingle(reader.Value) : Convert.ToDouble(reader.Value);
    }
}
