/*
 * Supplies System.Text.Json contract metadata for three settings types, GTAVSettings,
 * Limits2Settings and MFSSettings, as one part of a partial JsonSerializerContext. Each type
 * follows the same path: a public cached JsonTypeInfo property calls Options.GetTypeInfo, which
 * leads to a Create_ method. That method builds object info from a parameterless constructor, a
 * lazy property initializer and a write handler. The property initializers describe five members,
 * but only CueingSetting gets a getter and setter; the other four are always ignored. The write
 * handlers emit an object holding CueingSetting alone and pass its value on to
 * CueingSettingSerializeHandler.
 */
#pragma warning disable CS8019

using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using MotionHost.AppServices.Settings;
using MotionHost.ViewModels.Settings;
using GameSourceSettings = MotionHost.ViewModels.Settings.GameSourceSettings;

namespace MotionHost.ViewModels.Json
{
    internal sealed partial class ViewModelsJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Builds the five-slot member list for GTAVSettings. Slot 0, CueingSetting, is the only
        /// one with a getter, a setter and no ignore condition. Slots 1 to 4 have neither accessor
        /// and use IgnoreCondition Always. Their names are part of the contract, yet their values
        /// are never read from or written to JSON.
        /// </summary>
        private static JsonPropertyInfo[] GTAVSettingsPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];

            // The getter and setter cast the instance to GameSettings, the declaring type, rather
            // than to GTAVSettings. The setter's null-forgiving value! stores whatever the reader
            // produced, unless a nullability check rejects a null first.
            var info0 = new JsonPropertyInfoValues<GameSourceSettings.CueingSetting>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GameSourceSettings.GameSettings),
                Converter = null,
                Getter = static obj => ((GameSourceSettings.GameSettings)obj).CueingSetting,
                Setter = static (obj, value) => ((GameSourceSettings.GameSettings)obj).CueingSetting = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CueingSetting",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(GameSourceSettings.GameSettings).GetProperty("CueingSetting", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(GameSourceSettings.CueingSetting), Array.Empty<Type>(), null)
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<GameSourceSettings.CueingSetting>(options, info0);
            // Marks CueingSetting as non-nullable for both get and set. When the options turn on
            // RespectNullableAnnotations, a null from the getter while writing, or a JSON null
            // while reading, throws a JsonException instead of passing through.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // CueingMode is typed as object? and flagged virtual, and its attribute provider
            // returns null. Because it has no accessors and is always ignored, its declared type
            // never affects reading or writing.
            var info1 = new JsonPropertyInfoValues<object?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(GameSourceSettings.GameSettings),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CueingMode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => null
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<object?>(options, info1);

            // StorageFileName, CorruptFileBackup and WasResetToDefaults are declared on
            // JsonStorage. With IgnoreCondition Always, none of them appears in this type's JSON,
            // whatever their values.
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StorageFileName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(JsonStorage).GetProperty("StorageFileName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null)
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CorruptFileBackup",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(JsonStorage).GetProperty("CorruptFileBackup", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null)
            };

            // CorruptFileBackup is declared as string? and, unlike StorageFileName, gets no
            // nullability flags.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);

            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WasResetToDefaults",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(JsonStorage).GetProperty("WasResetToDefaults", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), Array.Empty<Type>(), null)
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            return properties;
        }

        /// <summary>
        /// Fast-path writer used with this type's metadata. A null instance becomes a JSON null.
        /// Any other instance becomes an object with exactly one key, for example {"CueingSetting":
        /// {...}}, whose nested content CueingSettingSerializeHandler writes. The ignored members
        /// are never emitted, which matches the property list.
        /// </summary>
        private void GTAVSettingsSerializeHandler(Utf8JsonWriter writer, GameSourceSettings.GTAVSettings? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The key comes from the shared PropName_CueingSetting member rather than a literal,
            // so this handler and the Limits2Settings handler write the same name.
            writer.WritePropertyName(PropName_CueingSetting);
            CueingSettingSerializeHandler(writer, value.CueingSetting);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<GameSourceSettings.Limits2Settings> Limits2Settings
        {
            // The first read resolves the metadata through Options.GetTypeInfo and stores it in
            // _Limits2Settings. Later reads return the stored instance without going back through
            // the options. The cast holds because the info was requested for this exact type.
            get => _Limits2Settings ??= (JsonTypeInfo<GameSourceSettings.Limits2Settings>)Options.GetTypeInfo(typeof(GameSourceSettings.Limits2Settings));
        }

        /// <summary>
        /// Builds the metadata for Limits2Settings for the given options. Both branches end by
        /// tagging the result with this context before returning it.
        /// </summary>
        private JsonTypeInfo<GameSourceSettings.Limits2Settings> Create_Limits2Settings(JsonSerializerOptions options)
        {
            // If the options hold a converter for Limits2Settings added at runtime, this call
            // returns type info built on that converter. The object metadata below is then
            // skipped, so the custom converter takes the place of the property list and the write
            // handler.
            if (!TryGetTypeInfoForRuntimeCustomConverter<GameSourceSettings.Limits2Settings>(options, out JsonTypeInfo<GameSourceSettings.Limits2Settings> jsonTypeInfo))
            {
                // Reading creates an empty instance through the parameterless constructor and then
                // sets properties on it. There is no parameterized constructor path. The property
                // initializer is a lambda that captures options, so Limits2SettingsPropInit runs
                // only when the member list is first needed.
                var objectInfo = new JsonObjectInfoValues<GameSourceSettings.Limits2Settings>
                {
                    ObjectCreator = static () => new GameSourceSettings.Limits2Settings(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => Limits2SettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(GameSourceSettings.Limits2Settings).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Array.Empty<Type>(), null),
                    SerializeHandler = Limits2SettingsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<GameSourceSettings.Limits2Settings>(options, objectInfo);
                // A null NumberHandling leaves this type on whatever number handling the options
                // define.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set in both branches, so even converter-based info records this context as the
            // resolver it came from.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the same five members as GTAVSettingsPropInit, but in a different order:
        /// CueingMode is slot 0 and CueingSetting is slot 1. The accessors and ignore rules are
        /// unchanged.
        /// </summary>
        private static JsonPropertyInfo[] Limits2SettingsPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];

            var info0 = new JsonPropertyInfoValues<object?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(GameSourceSettings.Limits2Settings),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CueingMode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => null
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<object?>(options, info0);

            // As with GTAVSettings, CueingSetting is declared on GameSettings and read or written
            // through a cast to that type.
            var info1 = new JsonPropertyInfoValues<GameSourceSettings.CueingSetting>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(GameSourceSettings.GameSettings),
                Converter = null,
                Getter = static obj => ((GameSourceSettings.GameSettings)obj).CueingSetting,
                Setter = static (obj, value) => ((GameSourceSettings.GameSettings)obj).CueingSetting = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CueingSetting",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(GameSourceSettings.GameSettings).GetProperty("CueingSetting", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(GameSourceSettings.CueingSetting), Array.Empty<Type>(), null)
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<GameSourceSettings.CueingSetting>(options, info1);
            // Same non-nullable marking as for GTAVSettings. Under RespectNullableAnnotations, a
            // null in either direction raises a JsonException.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StorageFileName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(JsonStorage).GetProperty("StorageFileName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null)
            };

            // StorageFileName keeps its non-nullable flags even though it is always ignored, just
            // as it does in the GTAVSettings list.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CorruptFileBackup",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(JsonStorage).GetProperty("CorruptFileBackup", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null)
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);

            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WasResetToDefaults",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(JsonStorage).GetProperty("WasResetToDefaults", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), Array.Empty<Type>(), null)
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            return properties;
        }

        /// <summary>
        /// Matches GTAVSettingsSerializeHandler. A null becomes a JSON null, otherwise a one-key
        /// object holding CueingSetting is written. Any member Limits2Settings adds beyond the five
        /// listed is not written here.
        /// </summary>
        private void Limits2SettingsSerializeHandler(Utf8JsonWriter writer, GameSourceSettings.Limits2Settings? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_CueingSetting);
            CueingSettingSerializeHandler(writer, value.CueingSetting);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<GameSourceSettings.MFSSettings> MFSSettings
        {
            // Same lazy caching as Limits2Settings, using _MFSSettings as the store. Only the
            // first read goes through Options.GetTypeInfo.
            get => _MFSSettings ??= (JsonTypeInfo<GameSourceSettings.MFSSettings>)Options.GetTypeInfo(typeof(GameSourceSettings.MFSSettings));
        }

        /// <summary>
        /// Follows the same steps as Create_Limits2Settings, with MFSSettings' constructor,
        /// property initializer and write handler in place of the Limits2Settings ones.
        /// </summary>
        private JsonTypeInfo<GameSourceSettings.MFSSettings> Create_MFSSettings(JsonSerializerOptions options)
        {
            // A runtime converter registered for MFSSettings in the options takes precedence here
            // as well, and the object metadata below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<GameSourceSettings.MFSSettings>(options, out JsonTypeInfo<GameSourceSettings.MFSSettings> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<GameSourceSettings.MFSSettings>
                {
                    ObjectCreator = static () => new GameSourceSettings.MFSSettings(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => MFSSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(GameSourceSettings.MFSSettings).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Array.Empty<Type>(), null),
                    SerializeHandler = MFSSettingsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<GameSourceSettings.MFSSettings>(options, objectInfo);
                // A null NumberHandling leaves MFSSettings on the number handling of the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Tagging happens after the branch, so both converter-based info and object-based info
            // point back to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
