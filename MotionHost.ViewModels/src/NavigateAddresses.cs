/*
 * Names used for region and view navigation. The get-only properties are fixed region names, each
 * equal to its own property name, while the settable view names start as empty strings and hold
 * whatever is assigned to them, so navigating with one before it is assigned uses an empty name.
 */
namespace MotionHost.ViewModels;

public static class NavigateAddresses
{
    /// <summary>
    /// Settable, unlike the region names; it stays an empty string until something assigns it.
    /// </summary>
    public static string MainView { get; set; } = "";
    public static string MovementCommandsRegion { get; } = "MovementCommandsRegion";
    public static string StatusBarRegion { get; } = "StatusBarRegion";
    public static string StatusBarView { get; set; } = "";
    public static string MainViewRegion { get; } = "MainViewRegion";
    public static string MovementCommandsViewRegion { get; } = "MovementCommandsViewRegion";
    public static string ThreeDViewRegion { get; } = "ThreeDViewRegion";
    public static string ThreeDViewContentRegion { get; } = "ThreeDViewContentRegion";
    public static string PrintRegion { get; } = "PrintRegion";
    public static string StatusViewRegion { get; } = "StatusViewRegion";
    public static string CommandButtonsViewRegion { get; } = "CommandButtonsViewRegion";
    public static string RecordPlayRegion { get; } = "RecordPlayRegion";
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

    /// <summary>
    /// Regions for the Mtc and cinema seat screens; like the other region names, each value is
    /// identical to its property name, so renaming a property does not change the string.
    /// </summary>
    public static string MtcSettingsRegion { get; } = "MtcSettingsRegion";
    public static string MtcStatusRegion { get; } = "MtcStatusRegion";

    public static string CinemaSeatSettingsRegion { get; } = "CinemaSeatSettingsRegion";
    public static string CinemaSeatStatusRegion { get; } = "CinemaSeatStatusRegion";
}
