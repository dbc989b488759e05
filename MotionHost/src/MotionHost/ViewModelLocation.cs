using System.Reflection;

namespace MotionHost;

/// <summary>
/// Where an auto-wired view finds its view model. Views live in MotionHost.*, view models in
/// MotionHost.ViewModels.*, the modules' assemblies or here; so a view model is found by name
/// alone: the view's class name with "Model" appended ("ViewModel" for a name not ending in
/// "View", as MainWindow), or, where the names differ, the one <see cref="Renamed"/> gives. The
/// first of the view model assemblies holding a public class of that name wins. Works on names,
/// so it loads no view type.
/// </summary>
public static class ViewModelLocation
{
    /// <summary>Views whose view model is not named after them.</summary>
    internal static readonly IReadOnlyDictionary<string, string> Renamed = new Dictionary<string, string>
    {
        ["MainView"] = "DesktopMainViewModel",
        ["RecordingView"] = "RecordingPaneViewModel",
        ["TFTPSettingsView"] = "TftpSettingsViewModel",
        ["TwinCATSettingsView"] = "TwinCatSettingsViewModel",
        ["JoystickView"] = "JoystickWindowViewModel",
    };

    private static readonly Lazy<IReadOnlyList<Assembly>> DefaultAssemblies = new(() =>
    [
        typeof(ViewModelLocation).Assembly,
        typeof(MotionHost.ViewModels.DesktopMainViewModel).Assembly,
        typeof(MotionHost.Modules.GameData.ViewModels.GameDataViewModel).Assembly,
        typeof(MotionHost.Modules.Mtc.ViewModels.MtcStatusViewModel).Assembly,
        typeof(MotionHost.Modules.Joystick.ViewModels.JoystickWindowViewModel).Assembly,
        typeof(MotionHost.Modules.CinemaSeat.ViewModels.CinemaSeatStatusViewModel).Assembly,
        typeof(MotionHost.Modules.Gamepad.ViewModels.GamepadViewModel).Assembly,
        typeof(MotionHost.Modules.TwinCAT.ViewModels.TwinCatSettingsViewModel).Assembly,
    ]);

    /// <summary>The view model class name for a view (full or simple) name.</summary>
    public static string ViewModelNameFor(string viewTypeName)
    {
        string name = viewTypeName[(viewTypeName.LastIndexOf('.') + 1)..];
        if (Renamed.TryGetValue(name, out var renamed))
            return renamed;
        return name.EndsWith("View", StringComparison.Ordinal) ? name + "Model" : name + "ViewModel";
    }

    /// <summary>The view model type for a view, or null when none of the assemblies holds one.</summary>
    public static Type? ViewModelTypeFor(string viewTypeName)
        => ViewModelTypeFor(viewTypeName, DefaultAssemblies.Value);

    public static Type? ViewModelTypeFor(string viewTypeName, IEnumerable<Assembly> assemblies)
    {
        string viewModelName = ViewModelNameFor(viewTypeName);
        return assemblies
            .SelectMany(LoadableTypes)
            .FirstOrDefault(t => t.IsPublic && t.IsClass && !t.IsAbstract && t.Name == viewModelName);
    }

    // Types whose base cannot be loaded (the views, where WPF is absent) are passed over.
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.OfType<Type>();
        }
    }
}
