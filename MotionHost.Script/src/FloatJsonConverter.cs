/*
 * Converts nullable floats for System.Text.Json, writing null as JSON null and numbers rounded to
 * four decimals. Reading takes numbers as they are, so the rounding happens only on output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MotionHost.Script;

public class FloatJsonConverter : JsonConverter<float?>
{
    private const int DecimalPlaces = 4;

    public override float? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType == JsonTokenType.Null ? null : reader.GetSingle();
    }

    public override void Write(Utf8JsonWriter writer, float? value, JsonSerializerOptions options)
    {
        if (!value.HasValue)
        {
            writer.WriteNullValue();
            return;
        }

        // Example: 0.123456f is written as 0.1235.
        writer.WriteNumberValue(Math.Round(value.Value, DecimalPlaces));
    }
}
