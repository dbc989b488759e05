#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8604 // Possible null reference argument.

namespace Emulator.Json
{
    internal sealed partial class EmulatorJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Emulator.Parameters.Dofs.HardwareSettings>? _HardwareSettings;
        private static readonly global::System.Text.Json.JsonEncodedText PropName_SN = global::System.Text.Json.JsonEncodedText.Encode("SN");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MaxPitch = global::System.Text.Json.JsonEncodedText.Encode("MaxPitch");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MinPitch = global::System.Text.Json.JsonEncodedText.Encode("MinPitch");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MaxRoll = global::System.Text.Json.JsonEncodedText.Encode("MaxRoll");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MaxYaw = global::System.Text.Json.JsonEncodedText.Encode("MaxYaw");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MaxSway = global::System.Text.Json.JsonEncodedText.Encode("MaxSway");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MaxSurge = global::System.Text.Json.JsonEncodedText.Encode("MaxSurge");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MinSurge = global::System.Text.Json.JsonEncodedText.Encode("MinSurge");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MaxHeave = global::System.Text.Json.JsonEncodedText.Encode("MaxHeave");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MaxAngVel = global::System.Text.Json.JsonEncodedText.Encode("MaxAngVel");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MaxAngAcc = global::System.Text.Json.JsonEncodedText.Encode("MaxAngAcc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MaxLinearVel = global::System.Text.Json.JsonEncodedText.Encode("MaxLinearVel");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MaxLinearAcc = global::System.Text.Json.JsonEncodedText.Encode("MaxLinearAcc");

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Emulator.Parameters.Dofs.GeneralParasSettings> GeneralParasSettings { get; }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] GeneralParasSettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[15];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).SN,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).SN = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SN",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings).GetProperty("SN", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxPitch,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxPitch = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxPitch",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings).GetProperty("MaxPitch", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MinPitch,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MinPitch = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MinPitch",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings).GetProperty("MinPitch", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxRoll,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxRoll = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxRoll",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings).GetProperty("MaxRoll", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxYaw,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxYaw = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxYaw",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings).GetProperty("MaxYaw", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxSway,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxSway = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxSway",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings).GetProperty("MaxSway", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxSurge,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxSurge = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxSurge",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings).GetProperty("MaxSurge", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MinSurge,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MinSurge = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MinSurge",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings).GetProperty("MinSurge", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxHeave,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxHeave = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxHeave",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings).GetProperty("MaxHeave", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxAngVel,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxAngVel = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxAngVel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings).GetProperty("MaxAngVel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxAngAcc,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxAngAcc = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxAngAcc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings).GetProperty("MaxAngAcc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);

            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxLinearVel,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxLinearVel = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxLinearVel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings).GetProperty("MaxLinearVel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);

            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxLinearAcc,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Dofs.GeneralParasSettings)obj).MaxLinearAcc = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxLinearAcc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Dofs.GeneralParasSettings).GetProperty("MaxLinearAcc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);

            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StorageFileName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(JsonStorage).GetProperty("StorageFileName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);
            properties[13].IsGetNullable = false;
            properties[13].IsSetNullable = false;

            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StorageDirectory",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(JsonStorage).GetProperty("StorageDirectory", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info14);
            properties[14].IsGetNullable = false;
            properties[14].IsSetNullable = false;

            return properties;
        }

        private void GeneralParasSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Emulator.Parameters.Dofs.GeneralParasSettings? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_SN, value.SN);
            writer.WriteNumber(PropName_MaxPitch, value.MaxPitch);
            writer.WriteNumber(PropName_MinPitch, value.MinPitch);
            writer.WriteNumber(PropName_MaxRoll, value.MaxRoll);
            writer.WriteNumber(PropName_MaxYaw, value.MaxYaw);
            writer.WriteNumber(PropName_MaxSway, value.MaxSway);
            writer.WriteNumber(PropName_MaxSurge, value.MaxSurge);
            writer.WriteNumber(PropName_MinSurge, value.MinSurge);
            writer.WriteNumber(PropName_MaxHeave, value.MaxHeave);
            writer.WriteNumber(PropName_MaxAngVel, value.MaxAngVel);
            writer.WriteNumber(PropName_MaxAngAcc, value.MaxAngAcc);
            writer.WriteNumber(PropName_MaxLinearVel, value.MaxLinearVel);
            writer.WriteNumber(PropName_MaxLinearAcc, value.MaxLinearAcc);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Emulator.Parameters.Dofs.HardwareSettings> HardwareSettings
            => _HardwareSettings ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Emulator.Parameters.Dofs.HardwareSettings>)Options.GetTypeInfo(typeof(global::Emulator.Parameters.Dofs.HardwareSettings));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Emulator.Parameters.Dofs.HardwareSettings> Create_HardwareSettings(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Emulator.Parameters.Dofs.HardwareSettings>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Emulator.Parameters.Dofs.HardwareSettings> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Emulator.Parameters.Dofs.HardwareSettings>
                {
                    ObjectCreator = static () => new global::Emulator.Parameters.Dofs.HardwareSettings(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => HardwareSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Dofs.HardwareSettings).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = (global::System.Text.Json.Utf8JsonWriter writer, global::Emulator.Parameters.Dofs.HardwareSettings? value) => HardwareSettingsSerializeHandler(writer, value),
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Emulator.Parameters.Dofs.HardwareSettings>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162 // Unreachable code
#pragma warning restore CS0219 // Variable assigned but never used
#pragma warning restore CS8604 // Possible null reference argument.
