/*
 * Describes to System.Text.Json how to read and write TurntableHardwareSettings, and how to build
 * the type metadata for TurntableInfoSettings, within the EmulatorJsonContext serializer context.
 * TurntableHardwareSettingsPropInit builds one JsonPropertyInfo per member, each holding typed
 * getter and setter delegates, so values are read and written without reflection; reflection is
 * left only in lazy attribute-provider delegates. TurntableHardwareSettingsSerializeHandler writes
 * the same numeric members straight to a Utf8JsonWriter, so its member set and order must stay in
 * step with the property array. The TurntableInfoSettings property caches its JsonTypeInfo after
 * the first lookup through Options, and Create_TurntableInfoSettings builds that metadata unless a
 * converter registered at runtime takes over.
 */
#pragma warning disable CS0162
#nullable enable annotations
#nullable disable warnings

// Suppress warnings about [Obsolete] member usage in generated code.
#pragma warning disable CS0612, CS0618

namespace Emulator.Json
{
    internal sealed partial class EmulatorJsonContext
        : global::System.Text.Json.Serialization.JsonSerializerContext
        , global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the member metadata that the metadata-based path uses to read and write
        /// TurntableHardwareSettings. Each entry pairs a JsonPropertyInfoValues&lt;T&gt;
        /// description with JsonMetadataServices.CreatePropertyInfo&lt;T&gt;, which binds it to the
        /// given options so their converters and naming policy apply. Each call creates a fresh
        /// array and fresh JsonPropertyInfo objects for those options.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TurntableHardwareSettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length must equal the number of entries filled below: a smaller array throws
            // IndexOutOfRangeException, and a larger one leaves null slots. Indices 0 to 12 are
            // the TurntableHardwareSettings members, in the same order the write handler further
            // down uses. Indices 13 and 14 are the two ignored members declared on JsonStorage.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[15];

            // Converter null means the float converter comes from the options. NumberHandling null
            // defers number handling to the type or the options. JsonPropertyName null keeps the
            // CLR name Stroke, which passes through any naming policy the options set.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                // The getter and setter cast the boxed object to TurntableHardwareSettings, so
                // this entry works only on instances of that type or a subtype. Any other object
                // throws InvalidCastException.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).Stroke,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).Stroke = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Stroke",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings).GetProperty("Stroke", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The type argument here must match the one on the values object. If the Stroke
            // property ever changes type, both, and the typeof(float) in the reflection lookup,
            // must change together.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info0);

            // The attribute provider finds the property by name, public or non-public instance,
            // with return type float and no index parameters. It runs only when something asks for
            // the member's attributes. If the property is renamed and this string is not, the
            // lookup returns null.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).ZeroLength,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).ZeroLength = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ZeroLength",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings).GetProperty("ZeroLength", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            // ZeroLength follows the same pattern as Stroke: a public, non-virtual float property
            // reached through direct delegates.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info1);

            // MotorRatedTorque sits at index 2, so it is the third member written by the metadata
            // path, matching its place in the write handler.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).MotorRatedTorque,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).MotorRatedTorque = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MotorRatedTorque",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings).GetProperty("MotorRatedTorque", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).GearRatio,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).GearRatio = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GearRatio",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings).GetProperty("GearRatio", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            // GearRatio is the last float before the first int member.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info3);

            // MotorMaxRPM is an int, not a float. Its values type, the CreatePropertyInfo type
            // argument and the typeof(int) in the attribute lookup must all change together if the
            // property's type changes.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).MotorMaxRPM,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).MotorMaxRPM = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MotorMaxRPM",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings).GetProperty("MotorMaxRPM", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Bound with CreatePropertyInfo<int>, so the options' int converter handles it: JSON
            // input must be an integer that fits in Int32 unless the options' number handling
            // allows otherwise.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).ScrewPitch,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).ScrewPitch = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ScrewPitch",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings).GetProperty("ScrewPitch", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info5);

            // BaseLongSide through FourAxesWideSide, at indices 6 to 11, use the same float
            // pattern. Their index order is the order in which the metadata path writes them.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).BaseLongSide,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).BaseLongSide = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BaseLongSide",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings).GetProperty("BaseLongSide", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).BaseShortSide,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).BaseShortSide = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BaseShortSide",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings).GetProperty("BaseShortSide", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).MotionLongSide,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).MotionLongSide = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MotionLongSide",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings).GetProperty("MotionLongSide", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info8);

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).MotionShortSide,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).MotionShortSide = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MotionShortSide",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings).GetProperty("MotionShortSide", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info9);

            // FourAxesLongSide pairs with FourAxesWideSide at index 11. Both are plain float
            // properties with no custom converter or number handling.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).FourAxesLongSide,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).FourAxesLongSide = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FourAxesLongSide",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings).GetProperty("FourAxesLongSide", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info10);

            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).FourAxesWideSide,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).FourAxesWideSide = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FourAxesWideSide",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings).GetProperty("FourAxesWideSide", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info11);

            // DeviceType is a field, not a property, as IsProperty = false shows. For the same
            // reason the attribute provider below uses GetField instead of GetProperty, and the
            // getter and setter read and assign the field directly.
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings),
                Converter = null,
                Getter = static obj => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).DeviceType,
                Setter = static (obj, value) => ((global::Emulator.Parameters.Turntable.TurntableHardwareSettings)obj).DeviceType = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeviceType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Turntable.TurntableHardwareSettings).GetField("DeviceType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            // Index 12 is the last member that appears in JSON output, and it matches the final
            // WriteNumber call in the write handler.
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info12);

            // StorageFileName and StorageDirectory are declared on JsonStorage, as DeclaringType
            // shows, yet they appear in TurntableHardwareSettings' member list. IgnoreCondition
            // Always keeps both out of JSON when reading and writing. That is why Getter and
            // Setter are null: nothing reads or assigns these members through this metadata.
            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Json.JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StorageFileName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Json.JsonStorage).GetProperty("StorageFileName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Even though the member is ignored, it still needs an entry. The property array
            // describes every member the type exposes, and the ignore condition is recorded on
            // that entry.
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info13);
            // Marking the get and set sides as non-nullable only matters when the options ask the
            // serializer to respect nullable annotations. With an Always ignore condition, no
            // value passes through either side.
            properties[13].IsGetNullable = false;
            properties[13].IsSetNullable = false;

            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Emulator.Json.JsonStorage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StorageDirectory",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Emulator.Json.JsonStorage).GetProperty("StorageDirectory", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // StorageDirectory is built like StorageFileName: typed string, ignored in both
            // directions, with no delegates.
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info14);
            // Same non-nullable declaration as for StorageFileName, for the same reason.
            properties[14].IsGetNullable = false;
            properties[14].IsSetNullable = false;

            // The array holds exactly 15 entries, indices 0 to 14, all filled above.
            return properties;
        }

        /// <summary>
        /// Writes a TurntableHardwareSettings as a JSON object by reading each member directly,
        /// without going through the property metadata. The ignored StorageFileName and
        /// StorageDirectory never appear. If a serialized member is added to the metadata above, it
        /// must also be written here, or the two write paths produce different JSON.
        /// </summary>
        private void TurntableHardwareSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Emulator.Parameters.Turntable.TurntableHardwareSettings? value)
        {
            // A null instance becomes the JSON literal null, not an empty object, and nothing else
            // is written for it.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Example: with Stroke 100 and every other member 0, and names taken from the
            // PropName_ values, the object reads Stroke 100, then ZeroLength 0, and so on through
            // DeviceType 0. The order is fixed by the calls below, and spacing depends on the
            // writer's own options.
            writer.WriteStartObject();

            // Each float goes through Utf8JsonWriter.WriteNumber, which throws ArgumentException
            // for NaN or infinity. This path has no named-literal handling, so a non-finite value
            // stops the write.
            writer.WriteNumber(PropName_Stroke, value.Stroke);
            writer.WriteNumber(PropName_ZeroLength, value.ZeroLength);
            writer.WriteNumber(PropName_MotorRatedTorque, value.MotorRatedTorque);
            writer.WriteNumber(PropName_GearRatio, value.GearRatio);
            // MotorMaxRPM is an int, so it is written as an integer with no fractional part,
            // unlike the float members around it.
            writer.WriteNumber(PropName_MotorMaxRPM, value.MotorMaxRPM);
            writer.WriteNumber(PropName_ScrewPitch, value.ScrewPitch);
            writer.WriteNumber(PropName_BaseLongSide, value.BaseLongSide);
            writer.WriteNumber(PropName_BaseShortSide, value.BaseShortSide);
            writer.WriteNumber(PropName_MotionLongSide, value.MotionLongSide);
            writer.WriteNumber(PropName_MotionShortSide, value.MotionShortSide);
            writer.WriteNumber(PropName_FourAxesLongSide, value.FourAxesLongSide);
            writer.WriteNumber(PropName_FourAxesWideSide, value.FourAxesWideSide);
            // DeviceType is read from the field itself, the same member the metadata entry at
            // index 12 assigns.
            writer.WriteNumber(PropName_DeviceType, value.DeviceType);

            // Closes the object opened above. Without this call the writer is left inside an open
            // object and the output is not valid JSON.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns the JsonTypeInfo for TurntableInfoSettings, storing it in _TurntableInfoSettings
        /// on first use so later reads skip the lookup. The lookup goes through Options rather than
        /// calling Create_TurntableInfoSettings directly, so the resolver the options hold decides
        /// what comes back. The cast to the generic form expects info for exactly
        /// TurntableInfoSettings.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Emulator.Parameters.Turntable.TurntableInfoSettings> TurntableInfoSettings
        {
            get => _TurntableInfoSettings ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Emulator.Parameters.Turntable.TurntableInfoSettings>)Options.GetTypeInfo(typeof(global::Emulator.Parameters.Turntable.TurntableInfoSettings));
        }

        /// <summary>
        /// Builds the TurntableInfoSettings metadata for the given options. A converter for this
        /// type registered on the options at runtime wins, and in that case the member-by-member
        /// description below is never built.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Emulator.Parameters.Turntable.TurntableInfoSettings> Create_TurntableInfoSettings(global::System.Text.Json.JsonSerializerOptions options)
        {
            // TryGetTypeInfoForRuntimeCustomConverter returns true and fills jsonTypeInfo when the
            // options carry a converter for TurntableInfoSettings. Only when it returns false does
            // the code describe the object member by member.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Emulator.Parameters.Turntable.TurntableInfoSettings>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Emulator.Parameters.Turntable.TurntableInfoSettings> jsonTypeInfo))
            {
                // This description is used only when no runtime converter applies. It is then
                // turned into type metadata by CreateObjectInfo.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Emulator.Parameters.Turntable.TurntableInfoSettings>
                {
                    // Reading JSON creates instances with the parameterless constructor and then
                    // assigns members through their setters.
                    // ObjectWithParameterizedConstructorCreator and
                    // ConstructorParameterMetadataInitializer are null, so no JSON values bind to
                    // constructor parameters. Property metadata is built lazily by
                    // TurntableInfoSettingsPropInit, using the options captured here.
                    // SerializeHandler supplies a direct write routine for this type.
                    ObjectCreator = static () => new global::Emulator.Parameters.Turntable.TurntableInfoSettings(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TurntableInfoSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Emulator.Parameters.Turntable.TurntableInfoSettings).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = TurntableInfoSettingsSerializeHandler,
                };

                // CreateObjectInfo binds the description to the options, making this the metadata
                // returned when no runtime converter applied.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Emulator.Parameters.Turntable.TurntableInfoSettings>(options, objectInfo);
                // Null means no number handling override at the type level, so the options' own
                // setting applies to this type's numeric members.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set in both branches, so the metadata records this context as its source whether it
            // wraps a runtime converter or the object description.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
