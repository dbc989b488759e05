/*
 * Builds System.Text.Json serialization metadata for Info and Model3D inside a
 * JsonSerializerContext partial class. Each Create_ method first asks whether the options carry a
 * custom converter for the type. If they do not, it assembles object metadata from a parameterless
 * constructor factory, a lazy property initializer and a direct serialize handler. For Info, the
 * three string properties Version, BuildTime and McuID are described in InfoPropInit and written
 * in the same order by InfoSerializeHandler. The public Model3D property fetches its metadata
 * through Options on first access and caches it.
 */
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ObjectiveC;
using System.Linq.Expressions;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using MotionHost.Core.Parameters;

namespace MotionHost.Core.Json;



    internal sealed partial class CoreJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<Info> Create_Info(JsonSerializerOptions options)
        {
            // A converter registered on the options for Info takes precedence, and all of the
            // object metadata below is then skipped; only the resolver stamp after this block runs
            // in both cases.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Info>(options, out JsonTypeInfo<Info> jsonTypeInfo))
            {
                JsonObjectInfoValues<Info> objectInfo = new JsonObjectInfoValues<Info>
                {
                    ObjectCreator = static () => new Info(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => InfoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(Info).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = InfoSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Info>(options, objectInfo);
                // Setting this to null means the type itself declares no number handling override.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marking this context as the originating resolver applies to both the converter-based
            // and the object-based metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] InfoPropInit(JsonSerializerOptions options)
        {
            // The array holds exactly three entries, and their indices 0, 1 and 2 correspond to
            // Version, BuildTime and McuID.
            var properties = new JsonPropertyInfo[3];
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Info),
                Converter = null,
                Getter = static obj => ((Info)obj).Version,
                Setter = static (obj, value) => ((Info)obj).Version = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Info).GetProperty("Version", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Marking the getter and setter as non-nullable lets the serializer reject null for
            // Version when the options ask it to respect nullable annotations. The null-forgiving
            // setter performs no check of its own.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Info),
                Converter = null,
                Getter = static obj => ((Info)obj).BuildTime,
                Setter = static (obj, value) => ((Info)obj).BuildTime = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BuildTime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Info).GetProperty("BuildTime", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // BuildTime receives the same string metadata and non-nullable marking as Version;
            // only its accessors and name differ.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Info),
                Converter = null,
                Getter = static obj => ((Info)obj).McuID,
                Setter = static (obj, value) => ((Info)obj).McuID = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "McuID",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Info).GetProperty("McuID", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // McuID is the last of the three entries, and the array is returned with every slot
            // filled.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            return properties;
        }

        /// <summary>
        /// This handler writes Info directly without going through the property metadata, so any
        /// change to InfoPropInit must be mirrored here to keep the JSON consistent.
        /// </summary>
        private void InfoSerializeHandler(Utf8JsonWriter writer, Info? value)
        {
            // A null Info produces the JSON literal null rather than an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The precomputed PropName_ values are written in the same order as the property
            // array. A null string property is written as a JSON null, not omitted.
            writer.WriteString(PropName_Version, value.Version);
            writer.WriteString(PropName_BuildTime, value.BuildTime);
            writer.WriteString(PropName_McuID, value.McuID);
            writer.WriteEndObject();
        }
        public JsonTypeInfo<Model3D> Model3D
        {
            // The first read resolves the metadata through the options, which reach this context's
            // Create_Model3D, and stores the result in _Model3D; later reads return the cached
            // instance.
            get => _Model3D ??= (JsonTypeInfo<Model3D>)Options.GetTypeInfo(typeof(Model3D));
        }

        private JsonTypeInfo<Model3D> Create_Model3D(JsonSerializerOptions options)
        {
            // Model3D follows the same pattern as Info: a converter registered on the options
            // wins, and otherwise object metadata is built from a parameterless constructor.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Model3D>(options, out JsonTypeInfo<Model3D> jsonTypeInfo))
            {
                JsonObjectInfoValues<Model3D> objectInfo = new JsonObjectInfoValues<Model3D>
                {
                    ObjectCreator = static () => new Model3D(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => Model3DPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(Model3D).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = Model3DSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Model3D>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // The resolver is recorded here for both the converter-based and the object-based
            // metadata before the result is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
