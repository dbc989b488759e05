#nullable enable annotations

namespace MotionHost.Core.Json
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.ComponentModel;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    using global::MotionHost.Core.Json;
    using global::MotionHost.Core.Parameters;

    /// <summary>
    /// Source-generated JSON serialization context for AOT and trimmed scenarios.
    /// </summary>
    internal sealed partial class CoreJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] ManuallyAddedDeviceConnectionInfoPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[12];
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManuallyAddedDeviceConnectionInfo),
                Converter = null,
                Getter = static obj => ((global::ManuallyAddedDeviceConnectionInfo)obj).HostIP,
                Setter = static (obj, value) => ((global::ManuallyAddedDeviceConnectionInfo)obj).HostIP = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HostIP",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ManuallyAddedDeviceConnectionInfo).GetProperty("HostIP", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManuallyAddedDeviceConnectionInfo),
                Converter = null,
                Getter = static obj => ((global::ManuallyAddedDeviceConnectionInfo)obj).HostPort,
                Setter = static (obj, value) => ((global::ManuallyAddedDeviceConnectionInfo)obj).HostPort = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HostPort",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ManuallyAddedDeviceConnectionInfo).GetProperty("HostPort", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), Type.EmptyTypes, null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManuallyAddedDeviceConnectionInfo),
                Converter = null,
                Getter = static obj => ((global::ManuallyAddedDeviceConnectionInfo)obj).MotionBaseIP,
                Setter = static (obj, value) => ((global::ManuallyAddedDeviceConnectionInfo)obj).MotionBaseIP = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MotionBaseIP",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ManuallyAddedDeviceConnectionInfo).GetProperty("MotionBaseIP", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManuallyAddedDeviceConnectionInfo),
                Converter = null,
                Getter = static obj => ((global::ManuallyAddedDeviceConnectionInfo)obj).MotionBasePort,
                Setter = static (obj, value) => ((global::ManuallyAddedDeviceConnectionInfo)obj).MotionBasePort = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MotionBasePort",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ManuallyAddedDeviceConnectionInfo).GetProperty("MotionBasePort", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), Type.EmptyTypes, null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            var info4 = new JsonPropertyInfoValues<global::MotionControllerTypes>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManuallyAddedDeviceConnectionInfo),
                Converter = null,
                Getter = static obj => ((global::ManuallyAddedDeviceConnectionInfo)obj).MotionControllerType,
                Setter = static (obj, value) => ((global::ManuallyAddedDeviceConnectionInfo)obj).MotionControllerType = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MotionControllerType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ManuallyAddedDeviceConnectionInfo).GetProperty("MotionControllerType", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::MotionControllerTypes), Type.EmptyTypes, null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            var info5 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManuallyAddedDeviceConnectionInfo),
                Converter = null,
                Getter = static obj => ((global::ManuallyAddedDeviceConnectionInfo)obj).TFTPPort,
                Setter = static (obj, value) => ((global::ManuallyAddedDeviceConnectionInfo)obj).TFTPPort = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TFTPPort",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ManuallyAddedDeviceConnectionInfo).GetProperty("TFTPPort", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), Type.EmptyTypes, null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            var info6 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManuallyAddedDeviceConnectionInfo),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CanRemove",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ManuallyAddedDeviceConnectionInfo).GetProperty("CanRemove", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), Type.EmptyTypes, null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            var info7 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManuallyAddedDeviceConnectionInfo),
                Converter = null,
                Getter = static obj => ((global::ManuallyAddedDeviceConnectionInfo)obj).DynamicSession,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DynamicSession",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ManuallyAddedDeviceConnectionInfo).GetProperty("DynamicSession", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), Type.EmptyTypes, null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            var info8 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManuallyAddedDeviceConnectionInfo),
                Converter = null,
                Getter = static obj => ((global::ManuallyAddedDeviceConnectionInfo)obj).Coordinate,
                Setter = static (obj, value) => ((global::ManuallyAddedDeviceConnectionInfo)obj).Coordinate = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Coordinate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ManuallyAddedDeviceConnectionInfo).GetProperty("Coordinate", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), Type.EmptyTypes, null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);
            var info9 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManuallyAddedDeviceConnectionInfo),
                Converter = null,
                Getter = static obj => ((global::ManuallyAddedDeviceConnectionInfo)obj).DeviceType,
                Setter = static (obj, value) => ((global::ManuallyAddedDeviceConnectionInfo)obj).DeviceType = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeviceType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ManuallyAddedDeviceConnectionInfo).GetProperty("DeviceType", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), Type.EmptyTypes, null),
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);
            var info10 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManuallyAddedDeviceConnectionInfo),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Title",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ManuallyAddedDeviceConnectionInfo).GetProperty("Title", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null),
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, info10);
            properties[10].IsGetNullable = false;
            var info11 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManuallyAddedDeviceConnectionInfo),
                Converter = null,
                Getter = static obj => ((global::ManuallyAddedDeviceConnectionInfo)obj).ToolTip,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ToolTip",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ManuallyAddedDeviceConnectionInfo).GetProperty("ToolTip", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null),
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo(options, info11);
            properties[11].IsGetNullable = false;
            return properties;
        }

        private void ManuallyAddedDeviceConnectionInfoSerializeHandler(Utf8JsonWriter writer, global::ManuallyAddedDeviceConnectionInfo value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_HostIP, value.HostIP);
            writer.WriteNumber(PropName_HostPort, value.HostPort);
            writer.WriteString(PropName_MotionBaseIP, value.MotionBaseIP);
            writer.WriteNumber(PropName_MotionBasePort, value.MotionBasePort);
            writer.WritePropertyName(PropName_MotionControllerType);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.MotionControllerType, this.MotionControllerTypes);
            writer.WriteNumber(PropName_TFTPPort, value.TFTPPort);
            writer.WriteBoolean(PropName_DynamicSession, value.DynamicSession);
            writer.WriteNumber(PropName_Coordinate, value.Coordinate);
            writer.WriteNumber(PropName_DeviceType, value.DeviceType);
            writer.WriteString(PropName_ToolTip, value.ToolTip);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ManuallyAddedDeviceConnectionInfoCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "hostIP",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "hostPort",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "motionBaseIP",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "motionBasePort",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "tftpPort",
                ParameterType = typeof(int),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = (int)69,
                IsNullable = false,
            },
        };

        public JsonTypeInfo<global::MotionControllerTypes> MotionControllerTypes
        {
            get => _MotionControllerTypes ??= (JsonTypeInfo<global::MotionControllerTypes>)Options.GetTypeInfo(typeof(global::MotionControllerTypes));
        }

        private JsonTypeInfo<global::MotionControllerTypes> Create_MotionControllerTypes(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MotionControllerTypes>(options, out JsonTypeInfo<global::MotionControllerTypes> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::MotionControllerTypes>(options, JsonMetadataServices.GetEnumConverter<global::MotionControllerTypes>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::MotionHost.Core.Parameters.GeneralParas> GeneralParas
        {
            get => _GeneralParas ??= (JsonTypeInfo<global::MotionHost.Core.Parameters.GeneralParas>)Options.GetTypeInfo(typeof(global::MotionHost.Core.Parameters.GeneralParas));
        }

        private JsonTypeInfo<global::MotionHost.Core.Parameters.GeneralParas> Create_GeneralParas(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MotionHost.Core.Parameters.GeneralParas>(options, out JsonTypeInfo<global::MotionHost.Core.Parameters.GeneralParas> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::MotionHost.Core.Parameters.GeneralParas>
                {
                    ObjectCreator = static () => new global::MotionHost.Core.Parameters.GeneralParas(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => GeneralParasPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MotionHost.Core.Parameters.GeneralParas).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null),
                    SerializeHandler = GeneralParasSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::MotionHost.Core.Parameters.GeneralParas>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
