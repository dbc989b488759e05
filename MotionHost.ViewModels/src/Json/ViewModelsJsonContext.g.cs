#pragma warning disable CS8618
#pragma warning disable CS9113

namespace MotionHost.ViewModels.Json
{
    using global::MotionHost.ViewModels.Settings.GameSourceSettings;
    using global::MotionHost.ViewModels.Settings;
    using System;
    using System.Buffers;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;

    internal sealed partial class ViewModelsJsonContext
        : global::System.Text.Json.Serialization.JsonSerializerContext
        , global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] XPlaneSettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<object?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.XPlaneSettings),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always ,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  default ,
                PropertyName = "CueingMode",
                JsonPropertyName = null ,
                
                AttributeProviderFactory = static () => default,
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<object?>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MotionHost.ViewModels.Settings.GameSourceSettings.CueingSetting>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.GameSettings),
                Converter = null,
                Getter = static (obj) => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.GameSettings)obj).CueingSetting,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.GameSourceSettings.GameSettings)obj).CueingSetting = value!,
                IgnoreCondition =  default ,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  default ,
                PropertyName = "CueingSetting",
                JsonPropertyName = null ,
                
                AttributeProviderFactory = static () => typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.GameSettings).GetProperty("CueingSetting", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.CueingSetting), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MotionHost.ViewModels.Settings.GameSourceSettings.CueingSetting>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.AppServices.Settings.JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always ,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  default ,
                PropertyName = "StorageFileName",
                JsonPropertyName = null ,
                
                AttributeProviderFactory = static () => typeof(global::MotionHost.AppServices.Settings.JsonStorage).GetProperty("StorageFileName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.AppServices.Settings.JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always ,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  default ,
                PropertyName = "CorruptFileBackup",
                JsonPropertyName = null ,
                
                AttributeProviderFactory = static () => typeof(global::MotionHost.AppServices.Settings.JsonStorage).GetProperty("CorruptFileBackup", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.AppServices.Settings.JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always ,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  default ,
                PropertyName = "WasResetToDefaults",
                JsonPropertyName = null ,
                
                AttributeProviderFactory = static () => typeof(global::MotionHost.AppServices.Settings.JsonStorage).GetProperty("WasResetToDefaults", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            return properties;
        }

        private void XPlaneSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MotionHost.ViewModels.Settings.GameSourceSettings.XPlaneSettings? value)
        {

            if (value is object)
            {
                writer.WriteStartObject();
                writer.WritePropertyName(PropName_CueingSetting);
                this.CueingSettingSerializeHandler(writer, value.CueingSetting);
                writer.WriteEndObject();
            }
            else
            {
                writer.WriteNullValue();
            }
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MotionHost.ViewModels.Settings.HelixSetting> HelixSetting
        {
            get => _HelixSetting ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MotionHost.ViewModels.Settings.HelixSetting>)Options.GetTypeInfo(typeof(global::MotionHost.ViewModels.Settings.HelixSetting));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MotionHost.ViewModels.Settings.HelixSetting> Create_HelixSetting(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MotionHost.ViewModels.Settings.HelixSetting>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MotionHost.ViewModels.Settings.HelixSetting> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MotionHost.ViewModels.Settings.HelixSetting>
                {
                    ObjectCreator = static () => new global::MotionHost.ViewModels.Settings.HelixSetting(),
                    ObjectWithParameterizedConstructorCreator =  null ,
                    PropertyMetadataInitializer = _ => HelixSettingPropInit(options),
                    ConstructorParameterMetadataInitializer =  null ,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MotionHost.ViewModels.Settings.HelixSetting).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = HelixSettingSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MotionHost.ViewModels.Settings.HelixSetting>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HelixSettingPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.HelixSetting),
                Converter = null,
                Getter = static (obj) => ((global::MotionHost.ViewModels.Settings.HelixSetting)obj).MotionLongSide,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.HelixSetting)obj).MotionLongSide = value,
                IgnoreCondition =  default ,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  default ,
                PropertyName = "MotionLongSide",
                JsonPropertyName = null ,
                
                AttributeProviderFactory = static () => typeof(global::MotionHost.ViewModels.Settings.HelixSetting).GetProperty("MotionLongSide", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.HelixSetting),
                Converter = null,
                Getter = static (obj) => ((global::MotionHost.ViewModels.Settings.HelixSetting)obj).MotionShortSide,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.HelixSetting)obj).MotionShortSide = value,
                IgnoreCondition =  default ,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  default ,
                PropertyName = "MotionShortSide",
                JsonPropertyName = null ,
                
                AttributeProviderFactory = static () => typeof(global::MotionHost.ViewModels.Settings.HelixSetting).GetProperty("MotionShortSide", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.HelixSetting),
                Converter = null,
                Getter = static (obj) => ((global::MotionHost.ViewModels.Settings.HelixSetting)obj).BaseLongSide,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.HelixSetting)obj).BaseLongSide = value,
                IgnoreCondition =  default ,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  default ,
                PropertyName = "BaseLongSide",
                JsonPropertyName = null ,
                
                AttributeProviderFactory = static () => typeof(global::MotionHost.ViewModels.Settings.HelixSetting).GetProperty("BaseLongSide", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.HelixSetting),
                Converter = null,
                Getter = static (obj) => ((global::MotionHost.ViewModels.Settings.HelixSetting)obj).BaseShortSide,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.HelixSetting)obj).BaseShortSide = value,
                IgnoreCondition =  default ,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  default ,
                PropertyName = "BaseShortSide",
                JsonPropertyName = null ,
                
                AttributeProviderFactory = static () => typeof(global::MotionHost.ViewModels.Settings.HelixSetting).GetProperty("BaseShortSide", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.HelixSetting),
                Converter = null,
                Getter = static (obj) => ((global::MotionHost.ViewModels.Settings.HelixSetting)obj).ZeroLength,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.HelixSetting)obj).ZeroLength = value,
                IgnoreCondition =  default ,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  default ,
                PropertyName = "ZeroLength",
                JsonPropertyName = null ,
                
                AttributeProviderFactory = static () => typeof(global::MotionHost.ViewModels.Settings.HelixSetting).GetProperty("ZeroLength", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MotionHost.ViewModels.Settings.HelixSetting),
                Converter = null,
                Getter = static (obj) => ((global::MotionHost.ViewModels.Settings.HelixSetting)obj).MaxStroke,
                Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.HelixSetting)obj).MaxStroke = value,
                IgnoreCondition =  default ,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  default ,
                PropertyName = "MaxStroke",
                JsonPropertyName = null ,
                
                AttributeProviderFactory = static () => typeof(global::MotionHost.ViewModels.Settings.HelixSetting).GetProperty("MaxStroke", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info5);

            return properties;
        }

        private void HelixSettingSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MotionHost.ViewModels.Settings.HelixSetting? value)
        {

            if (value is object)
            {
                writer.WriteStartObject();
                writer.WriteNumber(PropName_MotionLongSide, value.MotionLongSide);
                writer.WriteNumber(PropName_MotionShortSide, value.MotionShortSide);
                writer.WriteNumber(PropName_BaseLongSide, value.BaseLongSide);
                writer.WriteNumber(PropName_BaseShortSide, value.BaseShortSide);
                writer.WriteNumber(PropName_ZeroLength, value.ZeroLength);
                writer.WriteNumber(PropName_MaxStroke, value.MaxStroke);
                writer.WriteEndObject();
            }
            else
            {
                writer.WriteNullValue();
            }
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MotionHost.ViewModels.Settings.InputCancelActions> InputCancelActions
        {
            get => _InputCancelActions ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MotionHost.ViewModels.Settings.InputCancelActions>)Options.GetTypeInfo(typeof(global::MotionHost.ViewModels.Settings.InputCancelActions));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MotionHost.ViewModels.Settings.InputCancelActions> Create_InputCancelActions(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MotionHost.ViewModels.Settings.InputCancelActions>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MotionHost.ViewModels.Settings.InputCancelActions> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::MotionHost.ViewModels.Settings.InputCancelActions>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::MotionHost.ViewModels.Settings.InputCancelActions>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MotionHost.ViewModels.Settings.InputSetting> InputSetting
        {
            get => _InputSetting ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MotionHost.ViewModels.Settings.InputSetting>)Options.GetTypeInfo(typeof(global::MotionHost.ViewModels.Settings.InputSetting));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MotionHost.ViewModels.Settings.InputSetting> Create_InputSetting(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MotionHost.ViewModels.Settings.InputSetting>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MotionHost.ViewModels.Settings.InputSetting> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MotionHost.ViewModels.Settings.InputSetting>
                {
                    ObjectCreator = static () => new global::MotionHost.ViewModels.Settings.InputSetting(),
                    ObjectWithParameterizedConstructorCreator =  null ,
                    PropertyMetadataInitializer = _ => InputSettingPropInit(options),
                    ConstructorParameterMetadataInitializer =  null ,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MotionHost.ViewModels.Settings.InputSetting).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = InputSettingSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MotionHost.ViewModels.Settings.InputSetting>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8618
#pragma warning restore CS9113
