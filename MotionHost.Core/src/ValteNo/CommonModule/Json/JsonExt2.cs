using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;

namespace ValteNo.CommonModule.Json;

public static class JsonExt2
{
    // Lock object protecting the chain / re-interning step. The read path
    // (ToJson, FromJson, …) reads the static fields once per call and is
    // therefore safe without taking the gate lock.
    private static readonly Lock Gate = new();

    /// <summary>
    /// Grows by copy-on-write under Gate, so a reader holding the old array never sees it change.
    /// </summary>
    private static IJsonTypeInfoResolver[] _chain = Array.Empty<IJsonTypeInfoResolver>();

    // Compiled options, rebuilt atomically when _chain grows. Marked volatile
    // so a concurrent reader always sees either the old snapshot or the new
    // one, never a torn intermediate.
    private static volatile JsonSerializerOptions _compact = Build(indented: false, Array.Empty<IJsonTypeInfoResolver>());
    private static volatile JsonSerializerOptions _indented = Build(indented: true, Array.Empty<IJsonTypeInfoResolver>());

    // Monotonically increasing version stamp. Callers that maintain their own
    // type-info cache can poll this cheaply and invalidate the cache when it
    // changes.
    private static volatile int _version;

    public static JsonSerializerOptions Compact => _compact;

    public static JsonSerializerOptions Indented => _indented;

    public static int RegistrationVersion => _version;

    /// <summary>
    /// Every option set is built from the same settings so compact and indented output only differ
    /// in whitespace; an empty chain yields options that resolve no types.
    /// </summary>
    private static JsonSerializerOptions Build(bool indented, IJsonTypeInfoResolver[] chain)
    {
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling               = JsonNumberHandling.AllowReadingFromString,
            ReadCommentHandling          = JsonCommentHandling.Skip,
            AllowTrailingCommas          = true,
            IncludeFields                = true,
            Encoder                      = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented                = indented,
            TypeInfoResolver             = JsonTypeInfoResolver.Combine(chain),
        };
    }

    /// <summary>
    /// Appends an additional <see cref="IJsonTypeInfoResolver"/> to the
    /// resolver chain used by the compiled options.
    /// Idempotent (registering the same resolver instance twice is a no-op);
    /// thread-safe (acquires an internal lock and atomically swaps the
    /// snapshot of compiled options after the chain grows).
    /// </summary>
    public static void Register(IJsonTypeInfoResolver resolver)
    {
        if (resolver is null)
            throw new ArgumentNullException(nameof(resolver));

        using Lock.Scope _ = Gate.EnterScope();

        // Identity check, so only the same instance is skipped; a second, equal resolver is still
        // appended.
        if (Array.IndexOf(_chain, resolver) >= 0) return;   // already registered, no-op

        // A new array is built and swapped in whole rather than resized in place, so readers see
        // either the old or the new chain.
        IJsonTypeInfoResolver[] next = new IJsonTypeInfoResolver[_chain.Length + 1];
        _chain.AsSpan().CopyTo(next);
        next[^1] = resolver;
        _chain = next;

        // Both option sets are rebuilt after the chain is published so they always match it; the
        // version is bumped last as the signal.
        _compact  = Build(false, _chain);
        _indented = Build(true,  _chain);
        // Unchecked so the stamp wraps instead of throwing; consumers should compare for
        // inequality, not ordering.
        _version  = unchecked(_version + 1);
    }

    /// <summary>
    /// Returns <c>true</c> if the current resolver chain knows how
    /// to serialize <paramref name="type"/>, <c>false</c> when no metadata
    /// is available.
    /// </summary>
    public static bool CanSerialize(Type type)
    {
        // Throws nothing for an unknown type, unlike GetTypeInfo on the write and read paths.
        return _compact.TryGetTypeInfo(type, out _);
    }

    // ---------------------------------------------------------------
    // Write methods
    // ---------------------------------------------------------------

    public static string ToJson(this object obj)
    {
        if (obj is null) throw new ArgumentNullException(nameof(obj));
        // The runtime type is used so a derived object is written with all its own members, not
        // just the base type's.
        return JsonSerializer.Serialize(obj, _compact.GetTypeInfo(obj.GetType()));
    }

    public static string ToIndentedJson(this object obj)
    {
        if (obj is null) throw new ArgumentNullException(nameof(obj));
        return JsonSerializer.Serialize(obj, _indented.GetTypeInfo(obj.GetType()));
    }

    public static void ToJsonFile(this object obj, string fileName, bool indented = false)
    {
        // A bare file name has no directory part and is rejected rather than written to the
        // working directory.
        string? path = Path.GetDirectoryName(fileName);
        if (string.IsNullOrWhiteSpace(path))
            throw new System.ApplicationException($"无效的路径 {fileName}");

        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

        // Serialization runs after the directory is created, so a serialization failure can leave
        // an empty directory behind.
        string json = indented ? ToIndentedJson(obj) : ToJson(obj);
        File.WriteAllText(fileName, json);
    }

    // ---------------------------------------------------------------
    // Read methods
    // ---------------------------------------------------------------

    // The type info is resolved from the runtime type of the source
    // instead of the static generic argument.
    public static T CloneByJson<T>(this T source)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        // A caller passing a derived instance as its base type gets back a copy of the derived
        // type.
        JsonTypeInfo info = _compact.GetTypeInfo(source.GetType());
        string json = JsonSerializer.Serialize(source, info);
        // A JSON null result is turned into an exception, so the clone is never null.
        return (T)(JsonSerializer.Deserialize(json, info) ?? throw new NullReferenceException("DeserializeObject failed"));
    }

    public static T FromJson<T>(this string json) where T : class
    {
        // Blank input is rejected up front with the content in the message instead of reaching the
        // parser.
        if (string.IsNullOrWhiteSpace(json))
            throw new FormatException("文件格式错误,指定的内容不符合json格式." + Environment.NewLine + json);

        T? obj = (T?)JsonSerializer.Deserialize(json, _compact.GetTypeInfo(typeof(T)));
        if (obj is null)
            throw new NullReferenceException("DeserializeObject failed");
        return obj;
    }

    public static T FromJsonFile<T>(this string jsonFile) where T : class
    {
        if (string.IsNullOrWhiteSpace(jsonFile) || !File.Exists(jsonFile))
            throw new FileNotFoundException($"未找到指定的json文件:{jsonFile}", jsonFile);

        string json = File.ReadAllText(jsonFile);
        if (string.IsNullOrWhiteSpace(json))
            throw new FormatException($"文件格式错误,指定的文件不符合json格式.{Environment.NewLine}文件:{Environment.NewLine}{jsonFile}{Environment.NewLine}内容:{Environment.NewLine}{json}");

        return FromJson<T>(json);
    }

    // ---------------------------------------------------------------
    // In-place deserialization (replacement for Newtonsoft.Json's
    // PopulateObject).
    //
    // BCL JsonSerializer.Deserialize always allocates a new instance via
    // typeInfo.CreateObject. PopulateObject semantics demand that the
    // target instance survive the call — other code may hold references
    // to it. CreatePopulateOptions clones the cached compact options and
    // overrides the target type's CreateObject delegate to hand back the
    // target instance, then the BCL deserializer populates that object
    // instead of allocating.
    // ---------------------------------------------------------------

    /// <summary>
    /// Builds a one-shot <see cref="JsonSerializerOptions"/> whose
    /// <c>CreateObject</c> delegate returns <paramref name="target"/>, so
    /// <see cref="LoadFromJson(object, string, JsonSerializerOptions)"/> populates the existing
    /// instance instead of allocating a new one. Other settings (number handling,
    /// case-insensitive names, ...) are inherited from the cached compact options.
    /// </summary>
    public static JsonSerializerOptions CreatePopulateOptions(object target)
    {
        if (target is null) throw new ArgumentNullException(nameof(target));
        Type targetType = target.GetType();
        // Copies every setting from the compact options and replaces only the resolver, so these
        // options are not cached and belong to this one target.
        return new JsonSerializerOptions(_compact)
        {
            TypeInfoResolver = JsonTypeInfoResolver.Combine(_chain).WithAddedModifier(typeInfo =>
            {
                // Only the exact runtime type is redirected; nested objects of other types are
                // still freshly allocated.
                if (typeInfo.Type == targetType)
                    typeInfo.CreateObject = () => target;
            }),
        };
    }

    /// <summary>
    /// Populates <paramref name="obj"/> in place from <paramref name="json"/>
    /// using options built by <see cref="CreatePopulateOptions"/>.
    /// </summary>
    public static void LoadFromJson(this object obj, string json)
    {
        LoadFromJson(obj, json, CreatePopulateOptions(obj));
    }

    /// <summary>
    /// Populates <paramref name="obj"/> in place from <paramref name="json"/>
    /// under <paramref name="populateOptions"/>, whose resolver chain must
    /// hand back <paramref name="obj"/> for its type.
    /// </summary>
    public static void LoadFromJson(this object obj, string json, JsonSerializerOptions populateOptions)
    {
        if (obj is null) throw new ArgumentNullException(nameof(obj));
        if (string.IsNullOrWhiteSpace(json))
            throw new FormatException("文件格式错误,指定的内容不符合json格式." + Environment.NewLine + json);
        // The returned object is discarded because, with matching options, it is obj itself;
        // options that do not redirect leave obj untouched.
        _ = JsonSerializer.Deserialize(json, populateOptions.GetTypeInfo(obj.GetType()));
    }

    public static void LoadFromJsonFile(this object obj, string jsonFile)
    {
        if (string.IsNullOrWhiteSpace(jsonFile) || !File.Exists(jsonFile))
            throw new FileNotFoundException($"未找到指定的json文件:{jsonFile}", jsonFile);

        string json = File.ReadAllText(jsonFile);
        if (string.IsNullOrWhiteSpace(json))
            throw new FormatException($"文件格式错误,指定的文件不符合json格式.{Environment.NewLine}文件:{Environment.NewLine}{jsonFile}{Environment.NewLine}内容:{Environment.NewLine}{json}");

        LoadFromJson(obj, json);
    }
}
