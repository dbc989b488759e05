#pragma warning disable CS0162, CS0219, IDE1005, IDE1006, RS0016, RS0041, RS1035, SYSLIB1104, SYSLIB1220, SYSLIB1224

namespace MotionHost.ViewModels.Json
{
   using System;
   using System.Runtime.CompilerServices;
   using System.Text.Json;
   using System.Text.Json.Serialization;
   using System.Text.Json.Serialization.Converters;
   using System.Text.Json.Serialization.Metadata;
   using MotionHost.AppServices.Settings;
   using MotionHost.ViewModels.Settings;
   using MotionHost.ViewModels.Settings.GameSourceSettings;
   using InputSetting = Settings.InputSetting;
   using OutputSetting = Settings.OutputSetting;

   internal sealed partial class ViewModelsJsonContext : JsonSerializerContext
   {
      /// <summary>
      /// Returns the descriptors in the order the serializer handles them when it works from
      /// metadata rather than from the direct writer below. Each Init block sets the property name,
      /// declaring type, getter and setter delegates and ignore rule, and then
      /// JsonMetadataServices.CreatePropertyInfo binds it to the given options. Converter and
      /// NumberHandling are left null throughout, so each property uses whatever converter and
      /// number handling the options resolve for its type.
      /// </summary>
      private static JsonPropertyInfo[] ExternalIOSettingsPropInit(JsonSerializerOptions options)
      {
         // The static getter and setter lambdas cast the untyped object to ExternalIOSettings, so
         // handing them any other object type throws InvalidCastException.
         // AttributeProviderFactory looks up the real property by name, with return type bool and
         // an empty index list, and includes non-public instance members, so attributes can be
         // read from it when they are requested.
         JsonPropertyInfoValues<bool> IsEnabledInit = new()
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings),
            Converter = null,
            Getter = static obj => ((global::MotionHost.ViewModels.Settings.ExternalIOSettings)obj).IsEnabled,
            Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.ExternalIOSettings)obj).IsEnabled = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IsEnabled",
            JsonPropertyName = null,
            AttributeProviderFactory = static ()
               => typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings).GetProperty(
                   "IsEnabled",
                   System.Reflection.BindingFlags.Public |
                   System.Reflection.BindingFlags.NonPublic |
                   System.Reflection.BindingFlags.Instance,
                   null,
                   typeof(bool),
                   Array.Empty<Type>(),
                   null),
         };
         // The finished descriptor is stored at index 0 of the result array below.
         JsonPropertyInfo property0 = JsonMetadataServices.CreatePropertyInfo(options, IsEnabledInit);

         // ServerHost has the type string? here, and both lambdas apply the null-forgiving
         // operator, so a null value passes through them unchanged.
         JsonPropertyInfoValues<string?> ServerHostInit = new()
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings),
            Converter = null,
            Getter = static obj => ((global::MotionHost.ViewModels.Settings.ExternalIOSettings)obj).ServerHost!,
            Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.ExternalIOSettings)obj).ServerHost = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ServerHost",
            JsonPropertyName = null,
            AttributeProviderFactory = static ()
               => typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings).GetProperty(
                   "ServerHost",
                   System.Reflection.BindingFlags.Public |
                   System.Reflection.BindingFlags.NonPublic |
                   System.Reflection.BindingFlags.Instance,
                   null,
                   typeof(string),
                   Array.Empty<Type>(),
                   null),
         };
         // CreatePropertyInfo works with the descriptor's declared type, which for this property
         // is string.
         JsonPropertyInfo property1 = JsonMetadataServices.CreatePropertyInfo(options, ServerHostInit);
         // Both nullability flags are cleared even though the property type is string?. When the
         // options respect nullable annotations, a null returned by the getter during writing, or
         // a JSON null during reading, makes the serializer throw instead of passing null along.
         property1.IsGetNullable = false;
         property1.IsSetNullable = false;

         // ServerPort is a plain int with no number handling of its own, so whether quoted numbers
         // such as "8080" are accepted on read depends on the options' NumberHandling.
         JsonPropertyInfoValues<int> ServerPortInit = new()
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings),
            Converter = null,
            Getter = static obj => ((global::MotionHost.ViewModels.Settings.ExternalIOSettings)obj).ServerPort,
            Setter = static (obj, value) => ((global::MotionHost.ViewModels.Settings.ExternalIOSettings)obj).ServerPort = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ServerPort",
            JsonPropertyName = null,
            AttributeProviderFactory = static ()
               => typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings).GetProperty(
                   "ServerPort",
                   System.Reflection.BindingFlags.Public |
                   System.Reflection.BindingFlags.NonPublic |
                   System.Reflection.BindingFlags.Instance,
                   null,
                   typeof(int),
                   Array.Empty<Type>(),
                   null),
         };
         // Value-type properties can never be null, so property2, like property0, keeps the flags
         // it was created with.
         JsonPropertyInfo property2 = JsonMetadataServices.CreatePropertyInfo(options, ServerPortInit);

         // X1 has a getter but no setter, so the metadata gives the serializer no way to assign a
         // new InputSetting to it on read. Any content read for X1 can reach only the object the
         // getter returns, and whether it does depends on the options' object creation handling.
         JsonPropertyInfoValues<global::MotionHost.ViewModels.Settings.InputSetting> X1Init = new()
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings),
            Converter = null,
            Getter = static obj => ((global::MotionHost.ViewModels.Settings.ExternalIOSettings)obj).X1,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "X1",
            JsonPropertyName = null,
            AttributeProviderFactory = static ()
               => typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings).GetProperty(
                   "X1",
                   System.Reflection.BindingFlags.Public |
                   System.Reflection.BindingFlags.NonPublic |
                   System.Reflection.BindingFlags.Instance,
                   null,
                   typeof(global::MotionHost.ViewModels.Settings.InputSetting),
                   Array.Empty<Type>(),
                   null),
         };
         // The AttributeProviderFactory above matches the property by the return type InputSetting
         // as well as by name, so a change to X1's type must be reflected there too.
         JsonPropertyInfo property3 = JsonMetadataServices.CreatePropertyInfo(options, X1Init);
         // Only IsGetNullable is cleared because there is no setter to flag. A null X1 then fails
         // metadata-based serialization when nullable annotations are respected.
         property3.IsGetNullable = false;

         // X2 follows the X1 pattern: getter only, typed InputSetting, and stored at index 4.
         JsonPropertyInfoValues<global::MotionHost.ViewModels.Settings.InputSetting> X2Init = new()
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings),
            Converter = null,
            Getter = static obj => ((global::MotionHost.ViewModels.Settings.ExternalIOSettings)obj).X2,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "X2",
            JsonPropertyName = null,
            AttributeProviderFactory = static ()
               => typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings).GetProperty(
                   "X2",
                   System.Reflection.BindingFlags.Public |
                   System.Reflection.BindingFlags.NonPublic |
                   System.Reflection.BindingFlags.Instance,
                   null,
                   typeof(global::MotionHost.ViewModels.Settings.InputSetting),
                   Array.Empty<Type>(),
                   null),
         };
         // As with X1, only the getter side is marked non-nullable.
         JsonPropertyInfo property4 = JsonMetadataServices.CreatePropertyInfo(options, X2Init);
         property4.IsGetNullable = false;

         // X3 repeats the same getter-only InputSetting shape and ends up at index 5.
         JsonPropertyInfoValues<global::MotionHost.ViewModels.Settings.InputSetting> X3Init = new()
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings),
            Converter = null,
            Getter = static obj => ((global::MotionHost.ViewModels.Settings.ExternalIOSettings)obj).X3,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "X3",
            JsonPropertyName = null,
            AttributeProviderFactory = static ()
               => typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings).GetProperty(
                   "X3",
                   System.Reflection.BindingFlags.Public |
                   System.Reflection.BindingFlags.NonPublic |
                   System.Reflection.BindingFlags.Instance,
                   null,
                   typeof(global::MotionHost.ViewModels.Settings.InputSetting),
                   Array.Empty<Type>(),
                   null),
         };
         // Cleared for the same reason as property3.
         JsonPropertyInfo property5 = JsonMetadataServices.CreatePropertyInfo(options, X3Init);
         property5.IsGetNullable = false;

         // X4 is the last of the InputSetting properties and is stored at index 6.
         JsonPropertyInfoValues<global::MotionHost.ViewModels.Settings.InputSetting> X4Init = new()
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings),
            Converter = null,
            Getter = static obj => ((global::MotionHost.ViewModels.Settings.ExternalIOSettings)obj).X4,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "X4",
            JsonPropertyName = null,
            AttributeProviderFactory = static ()
               => typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings).GetProperty(
                   "X4",
                   System.Reflection.BindingFlags.Public |
                   System.Reflection.BindingFlags.NonPublic |
                   System.Reflection.BindingFlags.Instance,
                   null,
                   typeof(global::MotionHost.ViewModels.Settings.InputSetting),
                   Array.Empty<Type>(),
                   null),
         };
         JsonPropertyInfo property6 = JsonMetadataServices.CreatePropertyInfo(options, X4Init);
         property6.IsGetNullable = false;

         // Y1 to Y4 repeat the getter-only pattern with OutputSetting as the property type. Their
         // indices, 7 to 10, match the order in which the direct writer emits them.
         JsonPropertyInfoValues<global::MotionHost.ViewModels.Settings.OutputSetting> Y1Init = new()
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings),
            Converter = null,
            Getter = static obj => ((global::MotionHost.ViewModels.Settings.ExternalIOSettings)obj).Y1,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Y1",
            JsonPropertyName = null,
            AttributeProviderFactory = static ()
               => typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings).GetProperty(
                   "Y1",
                   System.Reflection.BindingFlags.Public |
                   System.Reflection.BindingFlags.NonPublic |
                   System.Reflection.BindingFlags.Instance,
                   null,
                   typeof(global::MotionHost.ViewModels.Settings.OutputSetting),
                   Array.Empty<Type>(),
                   null),
         };
         // property7 through property10 each clear only IsGetNullable, because none of the Y
         // properties has a setter.
         JsonPropertyInfo property7 = JsonMetadataServices.CreatePropertyInfo(options, Y1Init);
         property7.IsGetNullable = false;

         // Y2 sits at index 8.
         JsonPropertyInfoValues<global::MotionHost.ViewModels.Settings.OutputSetting> Y2Init = new()
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings),
            Converter = null,
            Getter = static obj => ((global::MotionHost.ViewModels.Settings.ExternalIOSettings)obj).Y2,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Y2",
            JsonPropertyName = null,
            AttributeProviderFactory = static ()
               => typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings).GetProperty(
                   "Y2",
                   System.Reflection.BindingFlags.Public |
                   System.Reflection.BindingFlags.NonPublic |
                   System.Reflection.BindingFlags.Instance,
                   null,
                   typeof(global::MotionHost.ViewModels.Settings.OutputSetting),
                   Array.Empty<Type>(),
                   null),
         };
         JsonPropertyInfo property8 = JsonMetadataServices.CreatePropertyInfo(options, Y2Init);
         property8.IsGetNullable = false;

         // Y3 sits at index 9.
         JsonPropertyInfoValues<global::MotionHost.ViewModels.Settings.OutputSetting> Y3Init = new()
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings),
            Converter = null,
            Getter = static obj => ((global::MotionHost.ViewModels.Settings.ExternalIOSettings)obj).Y3,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Y3",
            JsonPropertyName = null,
            AttributeProviderFactory = static ()
               => typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings).GetProperty(
                   "Y3",
                   System.Reflection.BindingFlags.Public |
                   System.Reflection.BindingFlags.NonPublic |
                   System.Reflection.BindingFlags.Instance,
                   null,
                   typeof(global::MotionHost.ViewModels.Settings.OutputSetting),
                   Array.Empty<Type>(),
                   null),
         };
         JsonPropertyInfo property9 = JsonMetadataServices.CreatePropertyInfo(options, Y3Init);
         property9.IsGetNullable = false;

         // Y4 sits at index 10, the last of the properties that are actually serialized.
         JsonPropertyInfoValues<global::MotionHost.ViewModels.Settings.OutputSetting> Y4Init = new()
         {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings),
            Converter = null,
            Getter = static obj => ((global::MotionHost.ViewModels.Settings.ExternalIOSettings)obj).Y4,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Y4",
            JsonPropertyName = null,
            AttributeProviderFactory = static ()
               => typeof(global::MotionHost.ViewModels.Settings.ExternalIOSettings).GetProperty(
                   "Y4",
                   System.Reflection.BindingFlags.Public |
                   System.Reflection.BindingFlags.NonPublic |
                   System.Reflection.BindingFlags.Instance,
                   null,
                   typeof(global::MotionHost.ViewModels.Settings.OutputSetting),
                   Array.Empty<Type>(),
                   null),
         };
         JsonPropertyInfo property10 = JsonMetadataServices.CreatePropertyInfo(options, Y4Init);
         property10.IsGetNullable = false;

         // StorageFileName is declared on JsonStorage rather than on ExternalIOSettings. With
         // IgnoreCondition Always and no getter or setter, it stays in the list but is never read
         // or written.
         JsonPropertyInfoValues<string> StorageFileNamePropInit = new()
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
            AttributeProviderFactory = static ()
               => typeof(global::MotionHost.AppServices.Settings.JsonStorage).GetProperty(
                   "StorageFileName",
                   System.Reflection.BindingFlags.Public |
                   System.Reflection.BindingFlags.NonPublic |
                   System.Reflection.BindingFlags.Instance,
                   null,
                   typeof(string),
                   Array.Empty<Type>(),
                   null),
         };
         // The AttributeProviderFactory still points at JsonStorage, so attributes for this entry
         // come from that type's property.
         JsonPropertyInfo property11 = JsonMetadataServices.CreatePropertyInfo(options, StorageFileNamePropInit);
         // These flags match the other non-nullable strings, but the property is always ignored,
         // so they never come into play.
         property11.IsGetNullable = false;
         property11.IsSetNullable = false;

         // CorruptFileBackup is likewise ignored in both directions. Unlike StorageFileName, its
         // nullability flags are left as created.
         JsonPropertyInfoValues<string> CorruptFileBackupInit = new()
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
            AttributeProviderFactory = static ()
               => typeof(global::MotionHost.AppServices.Settings.JsonStorage).GetProperty(
                   "CorruptFileBackup",
                   System.Reflection.BindingFlags.Public |
                   System.Reflection.BindingFlags.NonPublic |
                   System.Reflection.BindingFlags.Instance,
                   null,
                   typeof(string),
                   Array.Empty<Type>(),
                   null),
         };
         JsonPropertyInfo property12 = JsonMetadataServices.CreatePropertyInfo(options, CorruptFileBackupInit);

         // WasResetToDefaults is a bool on JsonStorage and the third always-ignored member, so
         // none of these three JsonStorage properties appears in the JSON.
         JsonPropertyInfoValues<bool> WasResetToDefaultsInit = new()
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
            AttributeProviderFactory = static ()
               => typeof(global::MotionHost.AppServices.Settings.JsonStorage).GetProperty(
                   "WasResetToDefaults",
                   System.Reflection.BindingFlags.Public |
                   System.Reflection.BindingFlags.NonPublic |
                   System.Reflection.BindingFlags.Instance,
                   null,
                   typeof(bool),
                   Array.Empty<Type>(),
                   null),
         };
         JsonPropertyInfo property13 = JsonMetadataServices.CreatePropertyInfo(options, WasResetToDefaultsInit);

         // The fourteen slots hold the eleven serialized ExternalIOSettings properties followed by
         // the three ignored JsonStorage ones. If a property is added or removed, the array size
         // and the assignments below must change together.
         JsonPropertyInfo[] result = new JsonPropertyInfo[14];

         // The indices follow the order in which the descriptors are built. For example, index 3
         // holds X1 and index 7 holds Y1, the same order ExternalIOSettingsSerializeHandler writes
         // them in, so metadata-based and direct output list the properties in the same sequence.
         result[0] = property0;

         result[1] = property1;

         result[2] = property2;

         result[3] = property3;

         result[4] = property4;

         result[5] = property5;

         result[6] = property6;

         result[7] = property7;

         result[8] = property8;

         result[9] = property9;

         result[10] = property10;

         // Indices 11 to 13 hold the ignored members, which produce no JSON in either path.
         result[11] = property11;

         result[12] = property12;

         result[13] = property13;

         // Every call builds new descriptors and returns a new array.
         return result;
      }

      /// <summary>
      /// Writes one ExternalIOSettings as a JSON object straight to the writer, without consulting
      /// the descriptors above. It has to stay in step with ExternalIOSettingsPropInit by writing
      /// the same non-ignored properties in the same order, and it never writes the three
      /// JsonStorage members.
      /// </summary>
      private void ExternalIOSettingsSerializeHandler(Utf8JsonWriter writer, global::MotionHost.ViewModels.Settings.ExternalIOSettings? value) 
      {
         // A null settings object becomes the JSON literal null rather than an empty object.
         if (value is null)
         {
            // Returning right after writing null keeps the writer from getting an unmatched start
            // or end object.
            writer.WriteNullValue();
            return;
         }

         // The JSON keys come from the PropName_ fields, not from the PropertyName strings in the
         // descriptors.
         writer.WriteStartObject();
         // IsEnabled is written as a JSON true or false literal.
         writer.WriteBoolean(PropName_IsEnabled, value.IsEnabled);
         // If ServerHost is null, Utf8JsonWriter writes a JSON null as the value, so this path
         // does not apply the non-nullable flags set on property1.
         writer.WriteString(PropName_ServerHost, value.ServerHost);
         // ServerPort is written as an unquoted JSON number. For example, a port of 5000 appears
         // as 5000, not "5000".
         writer.WriteNumber(PropName_ServerPort, value.ServerPort);

         // Each nested setting is written as a key followed by its value. WritePropertyName writes
         // only the key, so the call that follows must write exactly one JSON value to keep the
         // writer's state valid.
         writer.WritePropertyName(PropName_X1);
         InputSettingSerializeHandler(writer, value.X1);

         writer.WritePropertyName(PropName_X2);
         InputSettingSerializeHandler(writer, value.X2);

         writer.WritePropertyName(PropName_X3);
         InputSettingSerializeHandler(writer, value.X3);

         writer.WritePropertyName(PropName_X4);
         InputSettingSerializeHandler(writer, value.X4);

         // The four Y properties go through OutputSettingSerializeHandler in the same way, in the
         // order Y1 to Y4.
         writer.WritePropertyName(PropName_Y1);
         OutputSettingSerializeHandler(writer, value.Y1);

         writer.WritePropertyName(PropName_Y2);
         OutputSettingSerializeHandler(writer, value.Y2);

         writer.WritePropertyName(PropName_Y3);
         OutputSettingSerializeHandler(writer, value.Y3);

         writer.WritePropertyName(PropName_Y4);
         OutputSettingSerializeHandler(writer, value.Y4);

         // Closes the object opened above. Any non-null value that reaches this line has had
         // exactly eleven properties written.
         writer.WriteEndObject();
      }

      /// <summary>
      /// The first call looks the metadata up through Options.GetTypeInfo and caches it in
      /// _AssettoCorsaSettings, and ??= lets later calls return the cached value without another
      /// lookup. The cast to the generic JsonTypeInfo lets callers pass the result to the typed
      /// JsonSerializer overloads.
      /// </summary>
      public JsonTypeInfo<global::MotionHost.ViewModels.Settings.GameSourceSettings.AssettoCorsaSettings> AssettoCorsaSettings => _AssettoCorsaSettings ??= (JsonTypeInfo<global::MotionHost.ViewModels.Settings.GameSourceSettings.AssettoCorsaSettings>)Options.GetTypeInfo(typeof(global::MotionHost.ViewModels.Settings.GameSourceSettings.AssettoCorsaSettings));
   }
}
