using MotionHost.Core;
using Prism.Ioc;
using Serilog;

namespace MotionHost.ViewModels;

/// <summary>
/// Groups the host-wide device settings pages. The MTC and Cinema-Seat settings are resolved
/// by type name so that no project references on the corresponding module view-model assemblies are needed.
/// </summary>
public class DeviceSettingsViewModel : ViewModelBase
{
    private readonly IContainerProvider _container;

    private object? _mtc;
    private bool _mtcResolved;
    private object? _cinemaSeat;
    private bool _cinemaSeatResolved;

    public TurntableSettingsViewModel Turntable { get; }
    public IOSettingsViewModel OnboardIO { get; }
    public ExternalIOSettingsViewModel ExternalIO { get; }

    public DeviceSettingsViewModel(
        TurntableSettingsViewModel turntable,
        IOSettingsViewModel onboardIO,
        ExternalIOSettingsViewModel externalIO,
        IContainerProvider container)
    {
        Turntable = turntable;
        OnboardIO = onboardIO;
        ExternalIO = externalIO;
        _container = container;
    }

    /// <summary>
    /// Applies every device settings page independently; one page failing does not prevent the
    /// others from being saved or applied. Returns the localized names of the pages that failed.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Apply()
    {
        var failed = new System.Collections.Generic.List<string>();
        // Every page is tried in turn even when an earlier one throws; the order here is the order
        // of the failure list.
        ApplyOne("LangResTurntable", "Turntable", Turntable.Apply, failed);
        ApplyOne("LangResOnboardIO", "Onboard IO", OnboardIO.Apply, failed);
        ApplyOne("LangResExternalIO", "External IO", ExternalIO.Apply, failed);
        ApplyOne("LangResMTC", "MIDI", ApplyMtc, failed);
        ApplyOne("LangResCinemaSeat", "Cinema Seat", ApplyCinemaSeat, failed);
        return failed;
    }

    private static void ApplyOne(string resourceKey, string fallbackName, System.Action apply,
        System.Collections.Generic.List<string> failed)
    {
        try
        {
            apply();
        }
        catch (System.Exception ex)
        {
            // The localized page name is used when available, otherwise the English fallback,
            // which is also what the log records.
            var displayName = CrossPlatform.CurrentPlatform.GetResource?.Invoke(resourceKey) as string
                              ?? fallbackName;
            Log.Error(ex, "Failed to apply device settings page {Page}", fallbackName);
            failed.Add(displayName);
        }
    }

    /// <summary>MTC (timecode/MIDI) settings; null when the MTC module isn't available.</summary>
    public object? Mtc
    {
        get
        {
            // The lookup runs once; a failed or missing module is cached as null and is not
            // retried.
            if (_mtcResolved) return _mtc;
            _mtcResolved = true;
            try
            {
                var type = System.Type.GetType(
                    "MotionHost.Modules.Mtc.ViewModels.MtcSettingsViewModel, MotionHost.Modules.Mtc.ViewModels");
                // Type.GetType returns null when the assembly cannot be loaded, which makes the
                // page unavailable rather than an error.
                _mtc = type == null ? null : _container.Resolve(type);
            }
            catch
            {
                _mtc = null;
            }

            return _mtc;
        }
    }

    public bool IsMtcAvailable => Mtc != null;

    private void ApplyMtc()
    {
        ApplyByReflection(Mtc);
    }

    /// <summary>Cinema-Seat settings; null when it isn't available.</summary>
    public object? CinemaSeat
    {
        get
        {
            // Resolved once, like Mtc; null is cached when the module is missing or resolution
            // throws.
            if (_cinemaSeatResolved) return _cinemaSeat;
            _cinemaSeatResolved = true;
            try
            {
                var type = System.Type.GetType(
                    "MotionHost.Modules.CinemaSeat.ViewModels.CinemaSeatSettingsViewModel, MotionHost.Modules.CinemaSeat.ViewModels");
                _cinemaSeat = type == null ? null : _container.Resolve(type);
            }
            catch
            {
                _cinemaSeat = null;
            }

            return _cinemaSeat;
        }
    }

    public bool IsCinemaSeatAvailable => CinemaSeat != null;

    private void ApplyCinemaSeat()
    {
        ApplyByReflection(CinemaSeat);
    }

    private static void ApplyByReflection(object? viewModel)
    {
        if (viewModel == null) return;
        // Only a public parameterless Apply is called; a module without one is silently skipped,
        // and an exception it throws reaches ApplyOne wrapped by reflection.
        var applyMethod = viewModel.GetType().GetMethod("Apply", System.Type.EmptyTypes);
        applyMethod?.Invoke(viewModel, null);
    }
}
