/*
 * Central names for UI regions and navigation targets, kept as static properties so that views and
 * view models use the same text. The region names are fixed and equal their own property names.
 * The view addresses are settable and hold an empty string until something assigns them.
 */
namespace MotionHost.AppServices;

public static class NavigateAddresses
{
    //********************************************************************************************************************************
    // Region Type Name
    //********************************************************************************************************************************
    public static string MovementCommandsRegion { get; } = "MovementCommandsRegion";

    /// <summary>
    /// nameof keeps the value identical to the property name, so a rename changes the region string
    /// in step.
    /// </summary>
    public static string MainViewRegion { get; } = nameof(MainViewRegion);

    public static string StatusBarRegion { get; } = nameof(StatusBarRegion);

    public static string MovementCommandsViewRegion { get; } = nameof(MovementCommandsViewRegion);

    public static string ThreeDViewRegion { get; } = nameof(ThreeDViewRegion);

    public static string ThreeDViewContentRegion { get; } = nameof(ThreeDViewContentRegion);

    public static string PrintRegion { get; } = nameof(PrintRegion);

    public static string StatusViewRegion { get; } = nameof(StatusViewRegion);

    public static string CommandButtonsViewRegion { get; } = nameof(CommandButtonsViewRegion);

    public static string RecordPlayRegion { get; } = nameof(RecordPlayRegion);

    public static string MtcSettingsRegion { get; } = nameof(MtcSettingsRegion);

    public static string MtcStatusRegion { get; } = nameof(MtcStatusRegion);

    public static string CinemaSeatSettingsRegion { get; } = nameof(CinemaSeatSettingsRegion);

    public static string CinemaSeatStatusRegion { get; } = nameof(CinemaSeatStatusRegion);

    //********************************************************************************************************************************
    // Navigate Address
    //********************************************************************************************************************************
    public static string MainView { get; set; } = "";

    public static string StatusBarView { get; set; } = "";

    public static string MotionSettingsView { get; set; } = "";

    public static string TwinCATSettingsView { get; set; } = "";

    public static string SDOView { get; set; } = "";

    public static string FirmwareUpdateView { get; set; } = "";

    public static string IOSettingsView { get; set; } = "";

    public static string LicenseView { get; set; } = "";

    public static string MaintenanceView { get; set; } = "";

    public static string LoadingView { get; set; } = "";

    public static string ThreeDView { get; set; } = "";

    public static string SixDof3DContainerView { get; set; } = "";

    public static string FourAxisContainerView { get; set; } = "";
}
