/*
 * Builds read-only "Version:" and "Build Date:" strings once, from the Version passed in at
 * construction. The build date treats the revision number as a count of days added to 1 January
 * 2000. Components of a System.Version that were never set read as -1, so they show as "-1" in the
 * version text.
 */
using MotionHost.Core;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

using Prism.Commands;

namespace MotionHost.ViewModels;

public class AboutViewModel(MotionBase motionBase, Version version) : ViewModelBase
{
    #region Properties
    public MotionBase MotionBase { get; } = motionBase;

    private string _version = $"Version:{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";

    public string Version
    {
        get => _version;
        private set
        {
            // Ordinal comparison means only an actual text change raises PropertyChanged.
            if (string.Equals(_version, value, StringComparison.Ordinal))
                return;
            _version = value;
            OnPropertyChanged(nameof(Version));
        }
    }

    /// <summary>
    /// Interpolation formats the DateOnly with the current culture. A revision of -1 yields the day
    /// before the epoch.
    /// </summary>
    private string _buildDate = $"Build Date:{ConvertDaysToDate(version.Revision)}";

    public string BuildDate
    {
        get => _buildDate;
        private set
        {
            if (string.Equals(_buildDate, value, StringComparison.Ordinal))
                return;
            _buildDate = value;
            OnPropertyChanged(nameof(BuildDate));
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Static so the field initializer can call it. DateOnly.AddDays throws
    /// ArgumentOutOfRangeException if the result falls outside DateOnly's range.
    /// </summary>
    private static DateOnly ConvertDaysToDate(int daysSince2000)
    {
        var epoch = new DateOnly(2000, 1, 1);
        return epoch.AddDays(daysSince2000);
    }

    #endregion
}
