/*
 * Holds the tunable cueing values that each game's settings carry. These are six-entry dead-zone
 * and clipping arrays, high-pass and low-pass damping and cutoffs, per-axis limits and gains, and
 * two cross-coupling gains. Every member is a plain settable property with a default, so a new
 * instance is the reset state that ResetCueingSetting installs.
 */
using MotionHost.ViewModels.Settings;
using MotionHost.Cueing;

namespace MotionHost.ViewModels.Settings.GameSourceSettings;

public class CueingSetting
{
    #region 各通道设定值
    /// <summary>
    /// Six zeros by default, one per channel.
    /// </summary>
    public float[] DeadZone { get; set; } = new float[6];
    /// <summary>
    /// The defaults split the channels into two groups: 5 for the first three and 90 for the last
    /// three.
    /// </summary>
    public float[] Clipping { get; set; } = [5f, 5f, 5f, 90f, 90f, 90f];

    public HighPassIntegratorOrder HighPassIntegratorOrder { get; set; } = HighPassIntegratorOrder.SecondOrder;

    public float HighPassDamping { get; set; } = 1f;

    public float HighPassCutoffFrequency
    {
        get;
        set;
    } = 1.5f;
    public float HighPassCutoffFrequency2 { get; set; } = 2f;

    public float LowPassDamping { get; set; } = 1f;


    public float LowPassCutoffFrequency { get; set; } = 1f;
    
    public float DirectAccLpCutoffFrequency { get; set; } = 10f;

    public float CoefKpPitch { get; set; } = 0.5f;

    public float CoefKpRoll { get; set; } = 0.5f;

    public float MaxVel { get; set; } = 3f; //m/s

    public float WashoutRate { get; set; } = 2f;

    public float MaxRoll { get; set; } = 15f;


    public float MaxPitch { get; set; } = 15f;


    public float MaxHeave { get; set; } = 100f;


    public float MaxYaw { get; set; } = 10f;


    public float MaxSway { get; set; } = 100f;


    public float MaxSurge { get; set; } = 100f;

    public float KpRoll { get; set; } = 1f;


    public float KpPitch { get; set; } = 1f;


    public float KpYaw { get; set; } = 1f;


    public float KpHeave { get; set; } = 1f;


    public float KpSway { get; set; } = 1f;


    public float KpSurge { get; set; } = 1f;

    //设定平台瞬时窗口响应频率
    public float AngleHighPassDamping { get; set; } = 1f;
    public float AngleHighPassCutoffFrequency { get; set; } = 1.5f;

    
    #endregion

    /// <summary>
    /// This gain and the next one have no initializer, so both cross-coupling gains start at 0.
    /// </summary>
    public float KpSurgeToPitch { get; set; }

    public float KpSwayToRoll { get; set; }

}
