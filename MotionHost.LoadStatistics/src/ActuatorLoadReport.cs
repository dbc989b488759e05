namespace MotionHost.LoadStatistics;

/// <summary>
/// 电动缸负载统计报告. 一次会话出一份, 约每分钟刷新一次.
/// </summary>
public sealed class ActuatorLoadReport
{
    /// <summary>
    /// Readers can use this to tell which layout a file has; the field names are the file format,
    /// so renaming one breaks old files.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    public string DeviceIp { get; set; } = "";
    public DateTime SessionStart { get; set; }
    public DateTime ReportTime { get; set; }

    public float MotorRatedTorqueNm { get; set; }
    public float GearRatio { get; set; }
    public float ScrewLeadMm { get; set; }
    public float MaxStrokeVelMmPerSec { get; set; }

    public long ReceivedFrames { get; set; }
    /// <summary>收讯失败(丢失)帧数.</summary>
    public long LostFrames { get; set; }

    /// <summary>各状态累计秒数. 名称同 <see cref="MotionHost.Core.Enums.eState"/>.</summary>
    public Dictionary<string, double> StateSeconds { get; set; } = [];

    /// <summary>直方图区间的设计宽度(%额定). 直方图序列化为 JSON 数组, 边界不随文件携带就解不了.</summary>
    public double TorqueBinWidthPercent { get; set; }
    /// <summary>
    /// Stored alongside the data because the histograms are saved as bare arrays with no edges.
    /// </summary>
    public double SpeedBinWidthPercent { get; set; }

    /// <summary>带载 = 上升 ... 保持 (STATE_Ascending..STATE_Holding) + 运动冻结. 判发热的口径.</summary>
    public LoadScopeReport Loaded { get; set; } = new();
    /// <summary>运行 = STATE_Running. 判过载/功率的口径.</summary>
    public LoadScopeReport Running { get; set; } = new();
    /// <summary>中位静止 = STATE_Neutral. 看负载/重心的口径.</summary>
    public LoadScopeReport Neutral { get; set; } = new();
}

/// <summary>
/// 一个统计口径(带载/运行/中位)的全缸统计.
/// </summary>
public sealed class LoadScopeReport
{
    /// <summary>本口径的累计秒数 (帧数 × 帧时长).</summary>
    public double Seconds { get; set; }
    /// <summary>按设备缸号序, 长度固定 6.</summary>
    public ActuatorLoadStat[] Actuators { get; set; } = [];
}

/// <summary>单根缸的统计.</summary>
public sealed class ActuatorLoadStat
{
    /// <summary>均值取符号, 估计缸扭矩常偏置.</summary>
    public double MeanPercent { get; set; }
    public double MeanAbsPercent { get; set; }
    public double RmsPercent { get; set; }
    public double PeakPercent { get; set; }
    public double PeakAtSessionSeconds { get; set; }
    public float PeakStrokeMm { get; set; }

    /// <summary>任意 N s 滑窗 (按整秒桶) 的 RMS 最大值. 数据不足 N s 时为 null.</summary>
    public double? MaxRms10sPercent { get; set; }
    public double? MaxRms60sPercent { get; set; }
    /// <summary>
    /// The 600 s value needs ten minutes of data within a single scope before it is set.
    /// </summary>
    public double? MaxRms600sPercent { get; set; }

    public OverloadStat[] Overloads { get; set; } = [];

    /// <summary>绝对扭矩直方图, 各区间宽度 = TorqueBinWidthPercent. 最后一格含 300% 及以上.</summary>
    public long[] TorqueHistogram { get; set; } = [];

    /// <summary>按速度切的直方图, 第 [速度区间][扭矩区间].</summary>
    public long[][] TorqueSpeedHistogram { get; set; } = [];
}

/// <summary>一个门槛的硬过载监视.</summary>
public sealed class OverloadStat
{
    /// <summary>门槛 (%额定扭矩).</summary>
    public int ThresholdPercent { get; set; }
    /// <summary>超过门槛的累计秒数.</summary>
    public double Seconds { get; set; }
    /// <summary>超过门槛的帧数占本口径总帧数的比例.</summary>
    public double Ratio { get; set; }
    /// <summary>进入阈值区间的次数.</summary>
    public int Episodes { get; set; }
    /// <summary>连续落在阈值区间的最长秒数.</summary>
    public double LongestEpisodeSeconds { get; set; }
}
