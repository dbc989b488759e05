/*
 * Serializable shape of one named curve track: its function, edit mode and points whose nullable Y
 * is written with four decimal places. Points has no default, so it stays null unless set.
 */
using Newtonsoft.Json;

namespace MotionHost.Core.Script;

public class TorlalinDataTrack {
    public int Index { get; set; }
    public List<TorlalinDataTrackPoint> Points { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public Functions Function { get; set; }
    public EditModes EditMode { get; set; }
}



public class TorlalinDataTrackPoint(int? x, float? y){
    public int? X { get; set; } = x;
    [JsonConverter(typeof(FloatJsonConverter),4)]
    public float? Y { get; set; } = y;


}
