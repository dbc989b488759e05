using System.Text.Json;
using System.Text.Json.Serialization;
using MotionHost.ViewModels.Settings;
using MotionHost.ViewModels.Settings.GameSourceSettings;

namespace MotionHost.ViewModels.Json;

/// <summary>
/// 共有 JSON Source Generator Context。<br/>
/// JSON 契約: フィールド込み / 大文字小文字無視 / 文字列数値を許容 / コメントとトレーリングカンマ許容。<br/>
/// ViewModel 側からのシリアライズ / 読み込みはリフレクションベースの
/// <see cref="JsonSerializerOptions.Default"/> を使わずこの Context を経由する。
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    IncludeFields = true)]
// 設定ファイル系
[JsonSerializable(typeof(MainSettings))]
[JsonSerializable(typeof(IOSettings))]
[JsonSerializable(typeof(SignalSettings))]
[JsonSerializable(typeof(ExternalIOSettings))]
[JsonSerializable(typeof(TurntableSettings))]
[JsonSerializable(typeof(DevToolSettings))]
// ゲームソース設定
[JsonSerializable(typeof(GameSourceSettings))]
[JsonSerializable(typeof(AutoSettings))]
[JsonSerializable(typeof(AssettoCorsaSettings))]
[JsonSerializable(typeof(Condor3Settings))]
[JsonSerializable(typeof(DiRT3Settings))]
[JsonSerializable(typeof(EAWRCSettings))]
[JsonSerializable(typeof(FH5Settings))]
[JsonSerializable(typeof(GTAVSettings))]
[JsonSerializable(typeof(Limits2Settings))]
[JsonSerializable(typeof(MFSSettings))]
[JsonSerializable(typeof(P3Dv6Settings))]
[JsonSerializable(typeof(PilotSettings))]
[JsonSerializable(typeof(SimToolSettings))]
[JsonSerializable(typeof(UnityRacingSettings))]
[JsonSerializable(typeof(WRCGSettings))]
[JsonSerializable(typeof(XPlaneSettings))]
// ライセンス / ホスト情報
[JsonSerializable(typeof(LicenseStatus))]
[JsonSerializable(typeof(LicenseFile))]
[JsonSerializable(typeof(HostInfo))]
internal sealed partial class ViewModelsJsonContext : JsonSerializerContext;
