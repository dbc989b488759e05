/*
 * One track sample with optional X and Y; Y is written to JSON rounded to four decimals.
 */
using System.Text.Json.Serialization;

namespace MotionHost.Script;

public class TorlalinDataTrackPoint
{
    public TorlalinDataTrackPoint(int? x, float? y)
    {
        X = x;
        Y = y;
    }

    public int? X { get; set; }

    [JsonConverter(typeof(FloatJsonConverter))]
    public float? Y { get; set; }
}
