/*
 * Declares a source-generated System.Text.Json context for the emulator's settings types and
 * ControllerInfo, and registers it when the module loads. The options match property names
 * case-insensitively, accept numbers written as JSON strings, skip comments, allow trailing commas
 * and serialize public fields as well as properties. A type missing from the JsonSerializable list
 * has no generated metadata in this context.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Emulator.Parameters.Dofs;
using Emulator.Parameters.Turntable;
using MotionHost.Core;

namespace Emulator.Json;

/// <summary>
/// Emulator 子系统的源代码生成 JSON 上下文。
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
    IncludeFields = true)]
[JsonSerializable(typeof(IPAddressSettings))]
[JsonSerializable(typeof(HardwareSettings))]
[JsonSerializable(typeof(GeneralParasSettings))]
[JsonSerializable(typeof(HomePulseSettings))]
[JsonSerializable(typeof(InfoSettings))]
[JsonSerializable(typeof(LicenseSettings))]
[JsonSerializable(typeof(TurntableIPAddressSettings))]
[JsonSerializable(typeof(TurntableGeneralParasSettings))]
[JsonSerializable(typeof(TurntableHardwareSettings))]
[JsonSerializable(typeof(TurntableInfoSettings))]
[JsonSerializable(typeof(EmulatorSettings))]
[JsonSerializable(typeof(ControllerInfo))]
internal sealed partial class EmulatorJsonContext : JsonSerializerContext
{
}

/// <summary>
/// 模块初始化器：将 Emulator 注入 JSON 上下文链。
/// </summary>
internal static class EmulatorJsonBootstrap
{
    /// <summary>
    /// The runtime runs a ModuleInitializer method once, before any other code in this module
    /// executes. The context is therefore handed to JsonExt2.Register before any type here is used.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
        => ValteNo.CommonModule.Json.JsonExt2.Register(EmulatorJsonContext.Default);
}
