using System.Collections.ObjectModel;
using TwinCAT.Ads;
using TwinCAT.Ads.TypeSystem;
namespace MotionHost.Modules.TwinCAT.ViewModels.Json
{
    [System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString, ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true, IncludeFields = true)]
    [System.Text.Json.Serialization.JsonSerializable(typeof(ObservableCollection<SymbolModel>))]

    [System.Text.Json.Serialization.JsonSerializable(typeof(bool))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(byte))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(short))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(ushort))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(int))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(uint))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(long))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(ulong))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(float))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(double))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(string))]
    [System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    internal sealed partial class TwinCatJsonContext : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void EncodingSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Text.Encoding? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_BodyName, value.BodyName);
            writer.WriteNumber(PropName_CodePage, value.CodePage);
            writer.WritePropertyName(PropName_DecoderFallback);
            DecoderFallbackSerializeHandler(writer, value.DecoderFallback);
            writer.WritePropertyName(PropName_EncoderFallback);
            EncoderFallbackSerializeHandler(writer, value.EncoderFallback);
            writer.WriteString(PropName_EncodingName, value.EncodingName);
            writer.WriteString(PropName_HeaderName, value.HeaderName);
            writer.WriteBoolean(PropName_IsBrowserDisplay, value.IsBrowserDisplay);
            writer.WriteBoolean(PropName_IsBrowserSave, value.IsBrowserSave);
            writer.WriteBoolean(PropName_IsMailNewsDisplay, value.IsMailNewsDisplay);
            writer.WriteBoolean(PropName_IsMailNewsSave, value.IsMailNewsSave);
            writer.WriteBoolean(PropName_IsReadOnly, value.IsReadOnly);
            writer.WriteBoolean(PropName_IsSingleByte, value.IsSingleByte);
            writer.WriteString(PropName_WebName, value.WebName);
            writer.WriteNumber(PropName_WindowsCodePage, value.WindowsCodePage);
            writer.WriteEndObject();
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.AdsDataTypeId> AdsDataTypeId
        {
            get => this._AdsDataTypeId ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.AdsDataTypeId>)Options.GetTypeInfo(typeof(global::TwinCAT.Ads.AdsDataTypeId));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.AdsDataTypeId> Create_AdsDataTypeId(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TwinCAT.Ads.AdsDataTypeId>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.AdsDataTypeId>? jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::TwinCAT.Ads.AdsDataTypeId>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::TwinCAT.Ads.AdsDataTypeId>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.AmsAddress> AmsAddress
        {
            get => this._AmsAddress ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.AmsAddress>)Options.GetTypeInfo(typeof(global::TwinCAT.Ads.AmsAddress));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.AmsAddress> Create_AmsAddress(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TwinCAT.Ads.AmsAddress>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.AmsAddress>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TwinCAT.Ads.AmsAddress>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AmsAddressPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = AmsAddressSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TwinCAT.Ads.AmsAddress>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AmsAddressPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::TwinCAT.Ads.AmsNetId>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TwinCAT.Ads.AmsAddress),
                Converter = null,
                Getter = static obj => ((global::TwinCAT.Ads.AmsAddress)obj).NetId,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NetId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TwinCAT.Ads.AmsAddress).GetProperty("NetId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::TwinCAT.Ads.AmsNetId), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::TwinCAT.Ads.AmsNetId>(options, info0);
            properties[0].IsGetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TwinCAT.Ads.AmsAddress),
                Converter = null,
                Getter = static obj => ((global::TwinCAT.Ads.AmsAddress)obj).Port,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Port",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TwinCAT.Ads.AmsAddress).GetProperty("Port", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

            return properties;
        }

        private void AmsAddressSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TwinCAT.Ads.AmsAddress? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_NetId);
            AmsNetIdSerializeHandler(writer, value.NetId);
            writer.WriteNumber(PropName_Port, value.Port);
            writer.WriteEndObject();
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.AmsNetId> AmsNetId
        {
            get => this._AmsNetId ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.AmsNetId>)Options.GetTypeInfo(typeof(global::TwinCAT.Ads.AmsNetId));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.AmsNetId> Create_AmsNetId(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TwinCAT.Ads.AmsNetId>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.AmsNetId>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TwinCAT.Ads.AmsNetId>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AmsNetIdPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = AmsNetIdSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TwinCAT.Ads.AmsNetId>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AmsNetIdPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TwinCAT.Ads.AmsNetId),
                Converter = null,
                Getter = static obj => ((global::TwinCAT.Ads.AmsNetId)obj).IsSubAddress,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsSubAddress",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TwinCAT.Ads.AmsNetId).GetProperty("IsSubAddress", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TwinCAT.Ads.AmsNetId),
                Converter = null,
                Getter = static obj => ((global::TwinCAT.Ads.AmsNetId)obj).IsLocal,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsLocal",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TwinCAT.Ads.AmsNetId).GetProperty("IsLocal", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TwinCAT.Ads.AmsNetId),
                Converter = null,
                Getter = static obj => ((global::TwinCAT.Ads.AmsNetId)obj).IsEmpty,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsEmpty",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TwinCAT.Ads.AmsNetId).GetProperty("IsEmpty", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TwinCAT.Ads.AmsNetId),
                Converter = null,
                Getter = static obj => ((global::TwinCAT.Ads.AmsNetId)obj).IsBroadcast,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsBroadcast",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TwinCAT.Ads.AmsNetId).GetProperty("IsBroadcast", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TwinCAT.Ads.AmsNetId),
                Converter = null,
                Getter = static obj => ((global::TwinCAT.Ads.AmsNetId)obj).IsLoopback,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsLoopback",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TwinCAT.Ads.AmsNetId).GetProperty("IsLoopback", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            return properties;
        }

        private void AmsNetIdSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TwinCAT.Ads.AmsNetId? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_IsSubAddress, value.IsSubAddress);
            writer.WriteBoolean(PropName_IsLocal, value.IsLocal);
            writer.WriteBoolean(PropName_IsEmpty, value.IsEmpty);
            writer.WriteBoolean(PropName_IsBroadcast, value.IsBroadcast);
            writer.WriteBoolean(PropName_IsLoopback, value.IsLoopback);
            writer.WriteEndObject();
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.TypeSystem.IAdsSymbol> IAdsSymbol
        {
            get => this._IAdsSymbol ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.TypeSystem.IAdsSymbol>)Options.GetTypeInfo(typeof(global::TwinCAT.Ads.TypeSystem.IAdsSymbol));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.TypeSystem.IAdsSymbol> Create_IAdsSymbol(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TwinCAT.Ads.TypeSystem.IAdsSymbol>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.Ads.TypeSystem.IAdsSymbol>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TwinCAT.Ads.TypeSystem.IAdsSymbol>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => IAdsSymbolPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = IAdsSymbolSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TwinCAT.Ads.TypeSystem.IAdsSymbol>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
