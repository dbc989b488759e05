using System.Text.Json;
using System.Text.Json.Serialization;
using MotionHost.Devices;
using System.Text.Encodings.Web;
using System.Linq;
using System.Collections.Concurrent;
using MathNet.Numerics.LinearAlgebra;

namespace MotionHost.Script;

#region MQUP implements

[JsonSourceGenerationOptions(
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        // 兼容部分文件有注释
        ReadCommentHandling = JsonCommentHandling.Skip,
        // 兼容row文件末尾的逗号
        AllowTrailingCommas = true,
        IncludeFields = true
    )
]
[JsonSerializable(typeof(TorlalinPoseScript))]
[JsonSerializable(typeof(TorlalinDataTrackPoint))]
internal sealed partial class ScriptJsonContext : JsonSerializerContext;

#endregion
