/*
 * Supplies System.Text.Json metadata and a direct writer for SimToolSettings, plus lazily cached
 * type info for UnityRacingSettings. SimToolSettingsPropInit builds the per-property descriptors
 * the serializer uses for reading and for descriptor-driven writing.
 * SimToolSettingsSerializeHandler writes the same visible members straight to a Utf8JsonWriter
 * without consulting those descriptors, so the two must list members in step. Otherwise a member
 * could be written on one path and not the other. The UnityRacingSettings property asks Options
 * for its type info once, which can route back to Create_UnityRacingSettings, and keeps the result
 * in a field.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace MotionHost.ViewModels.Json;

internal sealed partial class ViewModelsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Returns the descriptors for all thirteen members the serializer sees on SimToolSettings.
    /// These include members declared on GameSettings and JsonStorage, and members marked to be
    /// ignored. Each call builds a fresh array bound to the given options, so converters and
    /// policies from those options apply to every entry.
    /// </summary>
    private static JsonPropertyInfo[] SimToolSettingsPropInit(JsonSerializerOptions options)
    {
        // Order matters: entries 0 to 7 are the SimToolSettings members, 8 and 9 are declared on
        // GameSettings, and 10 to 12 on JsonStorage. The nullability settings below address
        // entries by these positions. Entries 9 to 12 have no getter or setter and IgnoreCondition
        // Always, so the serializer knows of them but never reads or writes them. Each
        // AttributeProviderFactory defers its reflection lookup of the property until attributes
        // are actually requested; the CueingMode entry returns null there.
        var properties = new JsonPropertyInfo[]
        {
            JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings),
                Converter = null,
                Getter = static obj => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).SimToolIP,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).SimToolIP = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SimToolIP",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings).GetProperty("SimToolIP", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            }),

            JsonMetadataServices.CreatePropertyInfo<int>(options, new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings),
                Converter = null,
                Getter = static obj => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).SimToolPort,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).SimToolPort = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SimToolPort",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings).GetProperty("SimToolPort", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            }),

            JsonMetadataServices.CreatePropertyInfo<float>(options, new JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings),
                Converter = null,
                Getter = static obj => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).GameLimitRoll,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).GameLimitRoll = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GameLimitRoll",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings).GetProperty("GameLimitRoll", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            }),

            JsonMetadataServices.CreatePropertyInfo<float>(options, new JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings),
                Converter = null,
                Getter = static obj => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).GameLimitPitch,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).GameLimitPitch = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GameLimitPitch",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings).GetProperty("GameLimitPitch", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            }),

            JsonMetadataServices.CreatePropertyInfo<float>(options, new JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings),
                Converter = null,
                Getter = static obj => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).GameLimitHeave,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).GameLimitHeave = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GameLimitHeave",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings).GetProperty("GameLimitHeave", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            }),

            JsonMetadataServices.CreatePropertyInfo<float>(options, new JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings),
                Converter = null,
                Getter = static obj => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).GameLimitYaw,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).GameLimitYaw = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GameLimitYaw",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings).GetProperty("GameLimitYaw", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            }),

            JsonMetadataServices.CreatePropertyInfo<float>(options, new JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings),
                Converter = null,
                Getter = static obj => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).GameLimitSway,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).GameLimitSway = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GameLimitSway",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings).GetProperty("GameLimitSway", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            }),

            JsonMetadataServices.CreatePropertyInfo<float>(options, new JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings),
                Converter = null,
                Getter = static obj => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).GameLimitSurge,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings)obj).GameLimitSurge = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GameLimitSurge",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings).GetProperty("GameLimitSurge", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            }),

            JsonMetadataServices.CreatePropertyInfo<global::MotionHost.ViewModels.Settings.GameSourceSettings.CueingSetting>(options, new JsonPropertyInfoValues<global::MotionHost.ViewModels.Settings.GameSourceSettings.CueingSetting>
            {
                // CueingSetting is declared on GameSettings, so its getter and setter cast the
                // object to GameSettings, and this entry relies on the SimToolSettings instance
                // passing that cast. With Converter null, the value is handled by whatever
                // converter the options resolve for CueingSetting. The null-forgiving operator in
                // the setter has no effect at run time.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.GameSettings),
                Converter = null,
                Getter = static obj => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.GameSettings)obj).CueingSetting,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.GameSettings)obj).CueingSetting = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CueingSetting",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.GameSettings).GetProperty("CueingSetting", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.CueingSetting), global::System.Array.Empty<global::System.Type>(), null),
            }),

            JsonMetadataServices.CreatePropertyInfo<object>(options, new JsonPropertyInfoValues<object>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.GameSettings),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CueingMode",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => null,
            }),

            JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.AppServices.Settings.JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StorageFileName",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::MotionHost.AppServices.Settings.JsonStorage).GetProperty("StorageFileName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            }),

            JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.AppServices.Settings.JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CorruptFileBackup",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::MotionHost.AppServices.Settings.JsonStorage).GetProperty("CorruptFileBackup", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            }),

            JsonMetadataServices.CreatePropertyInfo<bool>(options, new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.AppServices.Settings.JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WasResetToDefaults",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::MotionHost.AppServices.Settings.JsonStorage).GetProperty("WasResetToDefaults", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            }),
        };

        // Marks SimToolIP (0), CueingSetting (8) and StorageFileName (10) as non-nullable for both
        // reading and writing. When the options enforce nullable annotations, a null read into or
        // written from these members raises an error; otherwise these flags change nothing.
        // Because the indexes are fixed, inserting an entry above any of them moves these flags
        // onto the wrong member.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        properties[8].IsGetNullable = false;
        properties[8].IsSetNullable = false;
        properties[10].IsGetNullable = false;
        properties[10].IsSetNullable = false;
        return properties;
    }

    /// <summary>
    /// Writes a SimToolSettings as one JSON object in a fixed order: SimToolIP, SimToolPort, the
    /// six GameLimit values, then CueingSetting. The four ignored members never appear, matching
    /// their descriptors above. For example, a port of 9000 and a roll limit of 15.5 come out as
    /// "SimToolPort":9000 and "GameLimitRoll":15.5.
    /// </summary>
    private void SimToolSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MotionHost.ViewModels.Settings.GameSourceSettings.SimToolSettings value)
    {
        // A null instance becomes the JSON literal null rather than an empty object, and the early
        // return keeps the member reads below from dereferencing it.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // Must stay paired with the WriteEndObject at the end; the writer tracks nesting depth,
        // and an unmatched start leaves the output incomplete.
        writer.WriteStartObject();
        // A null SimToolIP is still written, as a JSON null under its name, rather than being left
        // out.
        writer.WriteString(PropName_SimToolIP, value.SimToolIP);
        writer.WriteNumber(PropName_SimToolPort, value.SimToolPort);
        // The float limits go to WriteNumber unchanged, so a NaN or infinite value makes the
        // writer throw instead of emitting invalid JSON.
        writer.WriteNumber(PropName_GameLimitRoll, value.GameLimitRoll);
        writer.WriteNumber(PropName_GameLimitPitch, value.GameLimitPitch);
        writer.WriteNumber(PropName_GameLimitHeave, value.GameLimitHeave);
        writer.WriteNumber(PropName_GameLimitYaw, value.GameLimitYaw);
        writer.WriteNumber(PropName_GameLimitSway, value.GameLimitSway);
        writer.WriteNumber(PropName_GameLimitSurge, value.GameLimitSurge);
        // The name is written on its own first so that the nested handler only has to write a
        // value. Without it, the value would land where the writer expects a property name, which
        // a validating writer rejects.
        writer.WritePropertyName(PropName_CueingSetting);
        // Delegates the nested value to CueingSettingSerializeHandler, so its shape is defined
        // there rather than here.
        CueingSettingSerializeHandler(writer, value.CueingSetting);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Cached type info for UnityRacingSettings. The first read asks Options for it, and that
    /// lookup can resolve through this context into Create_UnityRacingSettings. The cast assumes
    /// the returned info is for exactly that type. The result is stored in _UnityRacingSettings,
    /// and later reads return the field without another lookup.
    /// </summary>
    public JsonTypeInfo<global::MotionHost.ViewModels.Settings.GameSourceSettings.UnityRacingSettings> UnityRacingSettings
    {
        // Options.GetTypeInfo carries trimming and dynamic-code warnings; these two attributes
        // silence them for this getter only.
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "Suppression is configured globally for all JSON serializer source generator used types.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050:RequiresDynamicCode", Justification = "Suppression is configured globally for all JSON serializer source generator used types.")]
        get => _UnityRacingSettings ?? (_UnityRacingSettings = (JsonTypeInfo<global::MotionHost.ViewModels.Settings.GameSourceSettings.UnityRacingSettings>)Options.GetTypeInfo(typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.UnityRacingSettings)));
    }

    /// <summary>
    /// Builds the type info for UnityRacingSettings against the given options. The result is either
    /// the info wrapping a custom converter that the options register for the type, or object
    /// metadata assembled here. Both results are stamped with this context as their origin before
    /// being returned.
    /// </summary>
    private JsonTypeInfo<global::MotionHost.ViewModels.Settings.GameSourceSettings.UnityRacingSettings> Create_UnityRacingSettings(JsonSerializerOptions options)
    {
        // A true result means the options supply their own converter for UnityRacingSettings. That
        // info is used as it is, and none of the object metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::MotionHost.ViewModels.Settings.GameSourceSettings.UnityRacingSettings>(options, out JsonTypeInfo<global::MotionHost.ViewModels.Settings.GameSourceSettings.UnityRacingSettings> jsonTypeInfo))
        {
            // Property metadata is supplied lazily: the initializer ignores its argument and calls
            // UnityRacingSettingsPropInit with the captured options. That keeps the descriptors
            // bound to the same options this info is created for.
            var objectInfo = new JsonObjectInfoValues<global::MotionHost.ViewModels.Settings.GameSourceSettings.UnityRacingSettings>
            {
                // Deserialization creates instances through the parameterless constructor. No
                // parameterized creator is given, so no JSON values are bound through constructor
                // arguments.
                ObjectCreator =  static () => new global::MotionHost.ViewModels.Settings.GameSourceSettings.UnityRacingSettings(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => UnityRacingSettingsPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory =  static () => typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.UnityRacingSettings).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = UnityRacingSettingsSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::MotionHost.ViewModels.Settings.GameSourceSettings.UnityRacingSettings>(options, objectInfo);
            // Null leaves number handling to the options instead of overriding it for this type.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both the converter path and the object-metadata path, so the info always records
        // this context as the resolver that produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
