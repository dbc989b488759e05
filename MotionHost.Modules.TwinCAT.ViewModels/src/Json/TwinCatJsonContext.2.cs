/*
 * Supplies System.Text.Json metadata so that DecoderFallback, EncoderFallback and Encoding objects
 * can be serialized through this partial serializer context. For each type, a public property
 * fetches the type info through Options.GetTypeInfo and caches it. A Create_ method builds that
 * info unless a runtime custom converter takes over, and a PropInit method lists the properties
 * the serializer reads, run only when the property list is first needed. The two fallback types
 * also get a handler that writes their single member directly, and Encoding's metadata reaches
 * those fallbacks through its DecoderFallback and EncoderFallback properties. No object creator is
 * given for any of the three types, so this metadata cannot construct them from JSON.
 */
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using MotionHost.Modules.TwinCAT.ViewModels.Json;

namespace MotionHost.Modules.TwinCAT.ViewModels.Json
{
    internal sealed partial class TwinCatJsonContext: JsonSerializerContext
    {

        /// <summary>
        /// Describes the one member serialized for a DecoderFallback, MaxCharCount, as a
        /// getter-only int, so reading JSON never writes it back. The options argument is the same
        /// instance the owning type info was built with, so the property metadata binds to the same
        /// settings and converters.
        /// </summary>
        private static JsonPropertyInfo[] DecoderFallbackPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of properties filled in below; adding a
            // member means growing this array and assigning the new slot.
            var properties = new JsonPropertyInfo[1];
            // IsVirtual true records that the getter may be overridden, so the lambda reads
            // whatever the runtime subclass reports.
            var info0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::System.Text.DecoderFallback),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.DecoderFallback)obj).MaxCharCount,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxCharCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.DecoderFallback).GetProperty("MaxCharCount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // CreatePropertyInfo binds the description to options; the int converter is taken from
            // those options because Converter is null.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, info0);
            return properties;
        }

        /// <summary>
        /// Writes a DecoderFallback directly, without walking the property metadata: a null
        /// reference becomes JSON null, and any other value becomes an object with one number
        /// member. For example, a fallback reporting MaxCharCount 1 is written as an object holding
        /// only that member with the value 1. This output must stay in step with
        /// DecoderFallbackPropInit, or the direct path and the metadata path would produce
        /// different JSON for the same value.
        /// </summary>
        private void DecoderFallbackSerializeHandler(Utf8JsonWriter writer, global::System.Text.DecoderFallback? value)
        {
            // The parameter is nullable because an Encoding can hand a null fallback to this
            // handler when it is nested; writing null keeps the writer positioned correctly for
            // the next member.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Start and end must stay paired; an unbalanced object leaves the Utf8JsonWriter in a
            // state that fails on the next write.
            writer.WriteStartObject();
            // The key comes from the shared PropName_MaxCharCount member, which the
            // EncoderFallback handler also uses, so both fallbacks write the same property name.
            writer.WriteNumber(PropName_MaxCharCount, (int)value.MaxCharCount);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns the EncoderFallback type info, filled on first access and reused afterwards from
        /// the _EncoderFallback field.
        /// </summary>
        public JsonTypeInfo<global::System.Text.EncoderFallback> EncoderFallback
        {
            // GetTypeInfo returns the non-generic JsonTypeInfo, so the cast relies on the options
            // resolving EncoderFallback to metadata of exactly that type.
            get => _EncoderFallback ??= (JsonTypeInfo<global::System.Text.EncoderFallback>)Options.GetTypeInfo(typeof(global::System.Text.EncoderFallback));
        }

        /// <summary>
        /// Builds the EncoderFallback type info for options. A converter registered at runtime
        /// wins; otherwise object metadata is built from EncoderFallbackPropInit and
        /// EncoderFallbackSerializeHandler.
        /// </summary>
        private JsonTypeInfo<global::System.Text.EncoderFallback> Create_EncoderFallback(JsonSerializerOptions options)
        {
            // When options carry a custom converter for EncoderFallback, the helper supplies type
            // info around that converter and the object metadata below is skipped entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Text.EncoderFallback>(options, out JsonTypeInfo<global::System.Text.EncoderFallback> jsonTypeInfo))
            {
                // Both creators are null, so the resulting info has no way to instantiate an
                // EncoderFallback while reading JSON.
                JsonObjectInfoValues<global::System.Text.EncoderFallback> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => EncoderFallbackPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = EncoderFallbackSerializeHandler
                };

                // The property initializer lambda captures options rather than using its own
                // argument, so the properties are built against the same options as this type
                // info.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::System.Text.EncoderFallback>(options, objectInfo);
                // A null NumberHandling leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;

            }
            // Set on both branches, so even converter-backed info is marked as coming from this
            // context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Mirror of DecoderFallbackPropInit for EncoderFallback: one getter-only int,
        /// MaxCharCount, read through the virtual property of the runtime subclass.
        /// </summary>
        private static JsonPropertyInfo[] EncoderFallbackPropInit(JsonSerializerOptions options)
        {
            // Length one matches the single assignment at index 0.
            var properties = new JsonPropertyInfo[1];
            var info0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::System.Text.EncoderFallback),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.EncoderFallback)obj).MaxCharCount,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxCharCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.EncoderFallback).GetProperty("MaxCharCount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The int converter again comes from options, since no converter is given in the
            // description.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, info0);
            return properties;
        }

        /// <summary>
        /// Same shape as the decoder handler: null becomes JSON null, and anything else becomes an
        /// object with MaxCharCount as its only member.
        /// </summary>
        private void EncoderFallbackSerializeHandler(Utf8JsonWriter writer, global::System.Text.EncoderFallback? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_MaxCharCount, (int)value.MaxCharCount);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns the Encoding type info, cached in _Encoding after the first call resolves it
        /// through the options.
        /// </summary>
        public JsonTypeInfo<global::System.Text.Encoding> Encoding
        {
            // The first access goes through Options, so options-level converters and resolver
            // chains apply before this context's own metadata is used.
            get => _Encoding ??= (JsonTypeInfo<global::System.Text.Encoding>)Options.GetTypeInfo(typeof(global::System.Text.Encoding));
        }

        /// <summary>
        /// Same flow as Create_EncoderFallback: a runtime converter wins, otherwise object metadata
        /// is assembled lazily from EncodingPropInit with EncodingSerializeHandler as the direct
        /// writer.
        /// </summary>
        private JsonTypeInfo<global::System.Text.Encoding> Create_Encoding(JsonSerializerOptions options)
        {
            // A registered converter replaces the whole property list below, including the nested
            // fallback members.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Text.Encoding>(options, out JsonTypeInfo<global::System.Text.Encoding> jsonTypeInfo))
            {
                // Without an object creator, Encoding instances cannot be produced from JSON by
                // this metadata, even though two of its properties have setters.
                JsonObjectInfoValues<global::System.Text.Encoding> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => EncodingPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = EncodingSerializeHandler
                };

                // PropertyMetadataInitializer runs EncodingPropInit only when the property list is
                // first requested, not while this object info is created.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::System.Text.Encoding>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;

            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Lists the fourteen Encoding members in array order: BodyName, CodePage, DecoderFallback,
        /// EncoderFallback, EncodingName, HeaderName, IsBrowserDisplay, IsBrowserSave,
        /// IsMailNewsDisplay, IsMailNewsSave, IsReadOnly, IsSingleByte, WebName and
        /// WindowsCodePage. On the metadata path they are written in that order. Only the two
        /// fallback members have setters.
        /// </summary>
        private static JsonPropertyInfo[] EncodingPropInit(JsonSerializerOptions options)
        {
            // The length, fourteen, must match the highest index assigned plus one; a property
            // added without resizing the array throws an IndexOutOfRangeException here.
            var properties = new JsonPropertyInfo[14];
            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::System.Text.Encoding),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.Encoding)obj).BodyName,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BodyName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.Encoding).GetProperty("BodyName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The string converter comes from options because Converter is null.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);
            // Marks the getter as non-nullable; when the options enforce nullable annotations, a
            // null BodyName makes serialization throw instead of writing null.
            properties[0].IsGetNullable = false;
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::System.Text.Encoding),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.Encoding)obj).CodePage,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CodePage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.Encoding).GetProperty("CodePage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Value types need no nullability flags, so CodePage gets none.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<int>(options, info1);
            // DecoderFallback is serialized as a nested object through the DecoderFallback type
            // info that the options resolve, which can lead back to
            // DecoderFallbackSerializeHandler.
            var info2 = new JsonPropertyInfoValues<global::System.Text.DecoderFallback?>
            {
                // IsVirtual false here, unlike most Encoding members, because the DecoderFallback
                // property itself is not overridable.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::System.Text.Encoding),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.Encoding)obj).DecoderFallback,
                Setter = static (obj, value) => ((global::System.Text.Encoding)obj).DecoderFallback = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DecoderFallback",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.Encoding).GetProperty("DecoderFallback", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Text.DecoderFallback), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The nested property's converter is resolved from options for DecoderFallback, not
            // fixed in this description.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Text.DecoderFallback?>(options, info2);
            // With nullable enforcement on, a null fallback read from an Encoding makes
            // serialization fail instead of producing JSON null.
            properties[2].IsGetNullable = false;
            // With nullable enforcement on, a JSON null for this member is rejected before the
            // setter runs; otherwise the null-forgiving setter passes it through to Encoding.
            properties[2].IsSetNullable = false;
            // Same pattern as DecoderFallback: a settable, non-virtual property that nests
            // EncoderFallback metadata.
            var info3 = new JsonPropertyInfoValues<global::System.Text.EncoderFallback?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::System.Text.Encoding),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.Encoding)obj).EncoderFallback,
                Setter = static (obj, value) => ((global::System.Text.Encoding)obj).EncoderFallback = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EncoderFallback",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.Encoding).GetProperty("EncoderFallback", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Text.EncoderFallback), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The EncoderFallback converter is taken from options, so a runtime converter for that
            // type also applies here.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.Text.EncoderFallback?>(options, info3);
            // A null EncoderFallback from the getter counts as an error when the options enforce
            // nullable annotations.
            properties[3].IsGetNullable = false;
            // A JSON null for EncoderFallback is refused under nullable enforcement and never
            // reaches the setter.
            properties[3].IsSetNullable = false;
            var info4 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::System.Text.Encoding),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.Encoding)obj).EncodingName,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EncodingName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.Encoding).GetProperty("EncodingName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // EncodingName is another getter-only string, flagged non-nullable on read like
            // BodyName.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);
            // Same rule as BodyName: under nullable enforcement a null value throws instead of
            // being written.
            properties[4].IsGetNullable = false;
            var info5 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::System.Text.Encoding),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.Encoding)obj).HeaderName,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HeaderName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.Encoding).GetProperty("HeaderName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // HeaderName follows the same pattern: string converter from options, no setter.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);
            // Non-nullable on read, with the same effect under enforcement as the other strings.
            properties[5].IsGetNullable = false;
            // The four browser and mail-news flags are plain getter-only bools; being value types,
            // they carry no nullability flags.
            var info6 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::System.Text.Encoding),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.Encoding)obj).IsBrowserDisplay,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsBrowserDisplay",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.Encoding).GetProperty("IsBrowserDisplay", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);
            var info7 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::System.Text.Encoding),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.Encoding)obj).IsBrowserSave,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsBrowserSave",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.Encoding).GetProperty("IsBrowserSave", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);
            var info8 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::System.Text.Encoding),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.Encoding)obj).IsMailNewsDisplay,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsMailNewsDisplay",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.Encoding).GetProperty("IsMailNewsDisplay", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info8);
            var info9 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::System.Text.Encoding),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.Encoding)obj).IsMailNewsSave,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsMailNewsSave",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.Encoding).GetProperty("IsMailNewsSave", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info9);
            // IsReadOnly is declared non-virtual, so IsVirtual is false, and it has no setter even
            // though a writable Encoding would report false.
            var info10 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::System.Text.Encoding),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.Encoding)obj).IsReadOnly,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsReadOnly",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.Encoding).GetProperty("IsReadOnly", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // IsReadOnly takes slot 10 and precedes IsSingleByte in the serialized order.
            properties[10] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info10);
            var info11 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::System.Text.Encoding),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.Encoding)obj).IsSingleByte,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsSingleByte",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.Encoding).GetProperty("IsSingleByte", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info11);
            var info12 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::System.Text.Encoding),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.Encoding)obj).WebName,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WebName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.Encoding).GetProperty("WebName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // WebName follows the other strings: read-only and non-nullable on the get side.
            properties[12] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info12);
            // Under nullable enforcement a null WebName throws during serialization, like the
            // other string members.
            properties[12].IsGetNullable = false;
            var info13 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::System.Text.Encoding),
                Converter = null,
                Getter = static (obj) => ((global::System.Text.Encoding)obj).WindowsCodePage,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WindowsCodePage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::System.Text.Encoding).GetProperty("WindowsCodePage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // WindowsCodePage fills the last slot, index 13, which is why the array was sized at
            // fourteen.
            properties[13] = JsonMetadataServices.CreatePropertyInfo<int>(options, info13);
            // The returned array order is the order members are written on the metadata path.
            return properties;
        }
    }
}
