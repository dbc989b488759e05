/*
 * Writes TwinCAT symbols, their attributes, and a set of primitive types as JSON through a
 * System.Text.Json serializer context. When asked for the metadata of a type, the resolver method
 * near the end matches the exact type and calls its Create_ method. Each Create_ method first
 * hands the type to a matching converter from the options, if there is one, and otherwise builds
 * metadata whose serialize handler writes the value directly. Symbols are written by hand: the
 * parent goes inline, sub-symbols go into an array, and a thread-static flag stops the walk from
 * going back down through a parent. The public properties cache the metadata on first use.
 */
#pragma warning disable CS9113 // Parameter is unread.

namespace MotionHost.Modules.TwinCAT.ViewModels.Json
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Reflection;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    // These options only affect reading: case-insensitive property names, numbers accepted as JSON
    // strings, comments skipped, trailing commas allowed, and fields included. The handlers below
    // only write, so these options do not change their output.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNameCaseInsensitive = true, NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString, ReadCommentHandling = global::System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true, IncludeFields = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::MotionHost.Modules.TwinCAT.ViewModels.SymbolModel>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Boolean))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Byte))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Int16))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.UInt16))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Int32))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.UInt32))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Int64))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.UInt64))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Single))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Double))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.String))]
    internal sealed partial class TwinCatJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {

        // Set while a symbol is being written as the parent of another symbol.
        [ThreadStatic]
        private static bool s_writingParent;

        // Writes one symbol as a JSON object, and gets called again for its parent and, through
        // the collection handler, for each sub-symbol. Example: B has parent A, A has SubSymbols
        // [B, C], and B has SubSymbols [D]. Writing B gives {Parent: A with Parent null and
        // SubSymbols null, SubSymbols: [D]}. D's own Parent is B again, written with SubSymbols
        // null, and above that A.
        private void ISymbolSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TwinCAT.TypeSystem.ISymbol? value)
        {
            // A null symbol, such as the parent of a root, becomes the JSON literal null rather
            // than an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // The category is serialized through the DataTypeCategory metadata, so any converter
            // registered for that type in the options decides how it looks.
            writer.WritePropertyName(PropName_Category);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Category, DataTypeCategory);

            writer.WritePropertyName(PropName_Parent);
            // The parent is written by this same method, not as a reference or a path. Its own
            // SubSymbols are written as JSON null, since they contain this symbol. A null parent
            // becomes JSON null.
            bool wasWritingParent = s_writingParent;
            // The old value is saved rather than set back to false. When a parent is written while
            // an outer call is already writing a parent, the outer call keeps parent mode after
            // the inner one returns.
            s_writingParent = true;
            // The finally block resets the flag even if writing the parent throws. Without it, a
            // later serialization on the same thread would start in parent mode and write every
            // SubSymbols as null.
            try
            {
                ISymbolSerializeHandler(writer, value.Parent);
            }
            finally
            {
                s_writingParent = wasWritingParent;
            }

            writer.WritePropertyName(PropName_SubSymbols);
            // The flag is read after it was restored, so here it tells whether this symbol is
            // itself being written as someone's parent. Only then are its sub-symbols left out.
            // That is what stops the loop of a child writing its parent, which writes the child
            // again.
            if (s_writingParent)
            {
                writer.WriteNullValue();
            }
            else
            {
                ISymbolCollectionISymbolSerializeHandler(writer, value.SubSymbols);
            }

            // The flags and sizes are written straight from the symbol with Utf8JsonWriter, not
            // through per-type metadata. Converters in the options therefore have no effect on
            // these properties.
            writer.WriteBoolean(PropName_IsContainerType, value.IsContainerType);
            writer.WriteBoolean(PropName_IsPrimitiveType, value.IsPrimitiveType);
            writer.WriteBoolean(PropName_IsPersistent, value.IsPersistent);
            writer.WriteBoolean(PropName_IsReadOnly, value.IsReadOnly);
            writer.WriteBoolean(PropName_IsRecursive, value.IsRecursive);

            writer.WritePropertyName(PropName_Attributes);
            // Attributes, value encoding and data type are read through explicit interface casts.
            // A symbol object that does not implement the interface throws InvalidCastException in
            // the middle of writing the object.
            ITypeAttributeCollectionSerializeHandler(writer, ((global::TwinCAT.TypeSystem.IAttributedInstance)value).Attributes);

            writer.WritePropertyName(PropName_ValueEncoding);
            EncodingSerializeHandler(writer, ((global::TwinCAT.TypeSystem.IAttributedInstance)value).ValueEncoding);

            writer.WritePropertyName(PropName_DataType);
            IDataTypeSerializeHandler(writer, ((global::TwinCAT.TypeSystem.IInstance)value).DataType);

            // WriteString with a null string writes the JSON literal null, so a missing type name,
            // path or comment appears as null rather than an empty string.
            writer.WriteString(PropName_TypeName, ((global::TwinCAT.TypeSystem.IInstance)value).TypeName);
            writer.WriteString(PropName_InstanceName, ((global::TwinCAT.TypeSystem.IInstance)value).InstanceName);
            writer.WriteString(PropName_InstancePath, ((global::TwinCAT.TypeSystem.IInstance)value).InstancePath);
            writer.WriteBoolean(PropName_IsStatic, ((global::TwinCAT.TypeSystem.IInstance)value).IsStatic);
            writer.WriteBoolean(PropName_IsReference, ((global::TwinCAT.TypeSystem.IInstance)value).IsReference);
            writer.WriteBoolean(PropName_IsPointer, ((global::TwinCAT.TypeSystem.IInstance)value).IsPointer);
            writer.WriteString(PropName_Comment, ((global::TwinCAT.TypeSystem.IInstance)value).Comment);
            writer.WriteBoolean(PropName_IsProperty, ((global::TwinCAT.TypeSystem.IInstance)value).IsProperty);
            // Size, BitSize and ByteSize are written as plain JSON numbers in the order shown.
            // Anything that reads this output by property name does not depend on that order.
            writer.WriteNumber(PropName_Size, ((global::TwinCAT.TypeSystem.IBitSize)value).Size);
            writer.WriteBoolean(PropName_IsBitType, ((global::TwinCAT.TypeSystem.IBitSize)value).IsBitType);
            writer.WriteNumber(PropName_BitSize, ((global::TwinCAT.TypeSystem.IBitSize)value).BitSize);
            writer.WriteNumber(PropName_ByteSize, ((global::TwinCAT.TypeSystem.IBitSize)value).ByteSize);
            writer.WriteBoolean(PropName_IsByteAligned, ((global::TwinCAT.TypeSystem.IBitSize)value).IsByteAligned);

            writer.WriteEndObject();
        }
        // The metadata is resolved through Options on first read and kept in the backing field.
        // Later reads return the cached instance without asking the resolver again.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.TypeSystem.ISymbolCollection<global::TwinCAT.TypeSystem.ISymbol>> ISymbolCollectionISymbol
        {
            get => _ISymbolCollectionISymbol ?? (_ISymbolCollectionISymbol = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.TypeSystem.ISymbolCollection<global::TwinCAT.TypeSystem.ISymbol>>)Options.GetTypeInfo(typeof(global::TwinCAT.TypeSystem.ISymbolCollection<global::TwinCAT.TypeSystem.ISymbol>)));
        }

        // Builds list metadata for symbol collections. A converter from the options takes
        // precedence, and without one, writing goes through
        // ISymbolCollectionISymbolSerializeHandler.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.TypeSystem.ISymbolCollection<global::TwinCAT.TypeSystem.ISymbol>> Create_ISymbolCollectionISymbol(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TwinCAT.TypeSystem.ISymbolCollection<global::TwinCAT.TypeSystem.ISymbol>>(options, out JsonTypeInfo<global::TwinCAT.TypeSystem.ISymbolCollection<global::TwinCAT.TypeSystem.ISymbol>> jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::TwinCAT.TypeSystem.ISymbolCollection<global::TwinCAT.TypeSystem.ISymbol>>
                {
                    // A null ObjectCreator gives the metadata no way to create the collection, so
                    // this type cannot be built when reading. It is only written.
                    ObjectCreator = null,
                    SerializeHandler = ISymbolCollectionISymbolSerializeHandler
                };

                // NumberHandling is reset to default right after creation, so this collection's
                // metadata carries no number-handling value of its own.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIListInfo<global::TwinCAT.TypeSystem.ISymbolCollection<global::TwinCAT.TypeSystem.ISymbol>, global::TwinCAT.TypeSystem.ISymbol>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            // OriginatingResolver is set on both paths, including the converter path, so the
            // metadata is tied to this context whichever way it was built.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Writes a symbol collection as a JSON array, one element per symbol, each through
        // ISymbolSerializeHandler. A null collection becomes null, and an empty one becomes [].
        private void ISymbolCollectionISymbolSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TwinCAT.TypeSystem.ISymbolCollection<global::TwinCAT.TypeSystem.ISymbol>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            // The count comes from the ICollection interface and the elements from the IList
            // indexer. The collection must implement both, or the cast throws before the array is
            // closed.
            for (int i = 0; i < ((global::System.Collections.Generic.ICollection<global::TwinCAT.TypeSystem.ISymbol>)value).Count; i++)
            {
                // Each element is written with the current value of s_writingParent. The flag is
                // false here whenever this is reached from ISymbolSerializeHandler, because parent
                // mode skips the call.
                this.ISymbolSerializeHandler(writer, ((global::System.Collections.Generic.IList<global::TwinCAT.TypeSystem.ISymbol>)value)[i]);
            }

            writer.WriteEndArray();
        }
        // Caches the metadata for a single type attribute in the same way as the other typed
        // properties: the first read asks Options, and later reads return the stored field.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.TypeSystem.ITypeAttribute> ITypeAttribute
        {
            get => _ITypeAttribute ?? (_ITypeAttribute = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.TypeSystem.ITypeAttribute>)Options.GetTypeInfo(typeof(global::TwinCAT.TypeSystem.ITypeAttribute)));
        }

        // Builds object metadata for type attributes. Property metadata comes from
        // ITypeAttributePropInit and is built lazily through the initializer delegate, while
        // writing uses ITypeAttributeSerializeHandler.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.TypeSystem.ITypeAttribute> Create_ITypeAttribute(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TwinCAT.TypeSystem.ITypeAttribute>(options, out JsonTypeInfo<global::TwinCAT.TypeSystem.ITypeAttribute> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TwinCAT.TypeSystem.ITypeAttribute>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ITypeAttributePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = ITypeAttributeSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TwinCAT.TypeSystem.ITypeAttribute>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Declares exactly two read-only string properties, Name and Value. Each has a getter, a
        // null setter, and no JSON name override.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ITypeAttributePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::TwinCAT.TypeSystem.ITypeAttribute),
                Converter = null,
                Getter = static obj => ((global::TwinCAT.TypeSystem.ITypeAttribute)obj).Name,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TwinCAT.TypeSystem.ITypeAttribute).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marking the getter as non-nullable tells the serializer that a null here goes
            // against the declared contract.
            properties[0].IsGetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::TwinCAT.TypeSystem.ITypeAttribute),
                Converter = null,
                Getter = static obj => ((global::TwinCAT.TypeSystem.ITypeAttribute)obj).Value,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Value",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TwinCAT.TypeSystem.ITypeAttribute).GetProperty("Value", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;

            return properties;
        }

        // Writes a type attribute as an object with exactly two string properties. The names come
        // from the PropName_Name and PropName_Value fields, not from the metadata above.
        private void ITypeAttributeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TwinCAT.TypeSystem.ITypeAttribute? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // A null Name or Value is written as the JSON literal null, because WriteString writes
            // null for a null string.
            writer.WriteString(PropName_Name, value.Name);
            writer.WriteString(PropName_Value, value.Value);

            writer.WriteEndObject();
        }
        // Caches the attribute collection metadata on first read. ISymbolSerializeHandler does not
        // use this property: it calls the collection handler directly.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.TypeSystem.ITypeAttributeCollection> ITypeAttributeCollection
        {
            get => _ITypeAttributeCollection ?? (_ITypeAttributeCollection = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.TypeSystem.ITypeAttributeCollection>)Options.GetTypeInfo(typeof(global::TwinCAT.TypeSystem.ITypeAttributeCollection)));
        }

        // Builds list metadata for attribute collections. Without a matching converter, writing
        // goes through ITypeAttributeCollectionSerializeHandler, and the null ObjectCreator again
        // means the collection cannot be created when reading.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TwinCAT.TypeSystem.ITypeAttributeCollection> Create_ITypeAttributeCollection(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TwinCAT.TypeSystem.ITypeAttributeCollection>(options, out JsonTypeInfo<global::TwinCAT.TypeSystem.ITypeAttributeCollection> jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::TwinCAT.TypeSystem.ITypeAttributeCollection>
                {
                    ObjectCreator = null,
                    SerializeHandler = ITypeAttributeCollectionSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIListInfo<global::TwinCAT.TypeSystem.ITypeAttributeCollection, global::TwinCAT.TypeSystem.ITypeAttribute>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Writes an attribute collection as a JSON array. A null collection becomes null, and an
        // empty one becomes [].
        private void ITypeAttributeCollectionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::TwinCAT.TypeSystem.ITypeAttributeCollection? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            // Like the symbol collection, this one must implement ICollection of ITypeAttribute
            // for the count and IList of ITypeAttribute for indexed access.
            for (int i = 0; i < ((global::System.Collections.Generic.ICollection<global::TwinCAT.TypeSystem.ITypeAttribute>)value).Count; i++)
            {
                this.ITypeAttributeSerializeHandler(writer, ((global::System.Collections.Generic.IList<global::TwinCAT.TypeSystem.ITypeAttribute>)value)[i]);
            }

            writer.WriteEndArray();
        }
        // The primitive properties below all follow one pattern: resolve through Options once,
        // then keep the result in a backing field.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32
        {
            get => _Int32 ?? (_Int32 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int)));
        }

        // Uses the built-in Int32 converter unless the options contain a converter that claims
        // int. The same rule holds for each primitive Create method below.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Int32>(options, out JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64
        {
            get => _Int64 ?? (_Int64 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Create_Int64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Int64>(options, out JsonTypeInfo<long> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // The object metadata uses the built-in object converter. When writing, that converter
        // works from the runtime type of the value rather than treating the value as an empty
        // object.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> Object
        {
            get => _Object ?? (_Object = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object>)Options.GetTypeInfo(typeof(object)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> Create_Object(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Object>(options, out JsonTypeInfo<object> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<object>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.ObjectConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<short> Int16
        {
            get => _Int16 ?? (_Int16 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<short>)Options.GetTypeInfo(typeof(short)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<short> Create_Int16(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Int16>(options, out JsonTypeInfo<short> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<short>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int16Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // String metadata is built around the built-in string converter. A null string is written
        // as the JSON literal null.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
        {
            get => _String ?? (_String = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.String>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> UInt32
        {
            get => _UInt32 ?? (_UInt32 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint>)Options.GetTypeInfo(typeof(uint)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> Create_UInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.UInt32>(options, out JsonTypeInfo<uint> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<uint>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.UInt32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ulong> UInt64
        {
            get => _UInt64 ?? (_UInt64 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ulong>)Options.GetTypeInfo(typeof(ulong)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ulong> Create_UInt64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.UInt64>(options, out JsonTypeInfo<ulong> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<ulong>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.UInt64Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ushort> UInt16
        {
            get => _UInt16 ?? (_UInt16 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ushort>)Options.GetTypeInfo(typeof(ushort)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ushort> Create_UInt16(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.UInt16>(options, out JsonTypeInfo<ushort> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<ushort>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.UInt16Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // The shared static options are handed to the base context as its generated defaults.
        // Every context instance therefore reports the same object here.
        protected override global::System.Text.Json.JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Creates a new instance of <see cref="TwinCatJsonContext"/>.
        /// </summary>
        public TwinCatJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="TwinCatJsonContext"/>
        /// using the provided <see cref="global::System.Text.Json.JsonSerializerOptions"/>.
        /// </summary>
        public TwinCatJsonContext(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        // Lets a converter registered in the options replace the metadata built here. If one
        // applies, the type is treated as a single value written entirely by that converter, and
        // the method returns true.
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            // Converters are checked in list order, so when two converters can handle the same
            // type, the one added first wins.
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                // Wrapping the converter as value metadata skips property and collection metadata
                // for this type altogether. No serialize handler from this context runs for it.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            // On false the out value is null, and the caller goes on to build its own metadata.
            jsonTypeInfo = null;
            return false;
        }

        // Walks options.Converters from the start and expands the first one whose CanConvert
        // accepts the type. It returns null when none accepts it.
        private static JsonConverter GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                // Null entries in the converter list are skipped through the null-conditional call
                // rather than throwing.
                if (converter?.CanConvert(type) == true)
                {
                    // CanConvert was just checked on the line above, so ExpandConverter is told
                    // not to check it a second time.
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        // Turns a converter factory into the concrete converter for the type. A plain converter is
        // returned unchanged.
        private static JsonConverter ExpandConverter(global::System.Type type, JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            // This check only runs when the caller has not already confirmed compatibility. In
            // that case a converter that rejects the type throws InvalidOperationException naming
            // both the converter and the type.
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException($"The converter '{converter.GetType()}' is not compatible with the type '{type}'.");
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                // A factory must produce a concrete converter. Returning null or another factory
                // is rejected, because a chain of factories would never reach a converter that can
                // actually write.
                if (converter is null or JsonConverterFactory)
                {
                    throw new InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
                }
            }

            return converter;
        }
        // Looks up the type through Options, which can lead back to the resolver method below. The
        // null-forgiving operator means an unknown type yields null here instead of an exception.
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo!;
        }

        // Resolves metadata by exact type match only. A concrete class that implements ISymbol,
        // for example, does not equal typeof(ISymbol), so it falls through every check and gets
        // null.
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            // Each branch builds new metadata on each call. Caching is left to the options and to
            // the public properties above.
            if (type == typeof(bool))
            {
                return this.Create_Boolean(options);
            }

            if (type == typeof(byte))
            {
                return this.Create_Byte(options);
            }

            if (type == typeof(double))
            {
                return this.Create_Double(options);
            }

            if (type == typeof(float))
            {
                return this.Create_Single(options);
            }

            if (type == typeof(global::MotionHost.Modules.TwinCAT.ViewModels.SymbolModel))
            {
                return this.Create_SymbolModel(options);
            }

            if (type == typeof(global::System.Collections.ObjectModel.ObservableCollection<global::MotionHost.Modules.TwinCAT.ViewModels.SymbolModel>))
            {
                return this.Create_ObservableCollectionSymbolModel(options);
            }

            if (type == typeof(global::System.Text.DecoderFallback))
            {
                return this.Create_DecoderFallback(options);
            }

            if (type == typeof(global::System.Text.EncoderFallback))
            {
                return this.Create_EncoderFallback(options);
            }

            if (type == typeof(global::System.Text.Encoding))
            {
                return this.Create_Encoding(options);
            }

            if (type == typeof(global::TwinCAT.Ads.AdsDataTypeId))
            {
                return this.Create_AdsDataTypeId(options);
            }

            if (type == typeof(global::TwinCAT.Ads.AmsAddress))
            {
                return this.Create_AmsAddress(options);
            }

            if (type == typeof(global::TwinCAT.Ads.AmsNetId))
            {
                return this.Create_AmsNetId(options);
            }

            if (type == typeof(global::TwinCAT.Ads.TypeSystem.IAdsSymbol))
            {
                return this.Create_IAdsSymbol(options);
            }

            if (type == typeof(global::TwinCAT.TypeSystem.DataTypeCategory))
            {
                return this.Create_DataTypeCategory(options);
            }

            if (type == typeof(global::TwinCAT.TypeSystem.IDataType))
            {
                return this.Create_IDataType(options);
            }

            if (type == typeof(global::TwinCAT.TypeSystem.ISymbol))
            {
                return this.Create_ISymbol(options);
            }

            // Only the exact closed type ISymbolCollection of ISymbol matches here. A collection
            // declared with another element type is not handled by this branch.
            if (type == typeof(global::TwinCAT.TypeSystem.ISymbolCollection<global::TwinCAT.TypeSystem.ISymbol>))
            {
                return this.Create_ISymbolCollectionISymbol(options);
            }

            if (type == typeof(global::TwinCAT.TypeSystem.ITypeAttribute))
            {
                return this.Create_ITypeAttribute(options);
            }

            if (type == typeof(global::TwinCAT.TypeSystem.ITypeAttributeCollection))
            {
                return this.Create_ITypeAttributeCollection(options);
            }

            if (type == typeof(int))
            {
                return this.Create_Int32(options);
            }

            if (type == typeof(long))
            {
                return this.Create_Int64(options);
            }

            if (type == typeof(object))
            {
                return this.Create_Object(options);
            }

            if (type == typeof(short))
            {
                return this.Create_Int16(options);
            }

            if (type == typeof(string))
            {
                return this.Create_String(options);
            }

            if (type == typeof(uint))
            {
                return this.Create_UInt32(options);
            }

            if (type == typeof(ulong))
            {
                return this.Create_UInt64(options);
            }

            if (type == typeof(ushort))
            {
                return this.Create_UInt16(options);
            }

            // Returning null tells the serializer that this resolver has no metadata for the type.
            // The type is then unsupported unless another resolver in the chain can supply
            // metadata for it.
            return null;
        }
    }
}
