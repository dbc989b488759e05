/*
 * Keeps a turntable dial and its angle and torque labels in step with the view model on every
 * rendered frame while the control is loaded. The view model is cached whenever the DataContext
 * changes, and opening the combo box asks it to reload the pose script file list.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MotionHost.ViewModels.MovementCommands;

namespace MotionHost.MovementCommands;

public partial class FilePlayView : UserControl
{
    private FilePlayViewModel _filePlayViewModel;
    /// <summary>
    /// Shared by both labels each frame and cleared before each use.
    /// </summary>
    private readonly StringBuilder _sb = new(1000);

    public FilePlayView()
    {
        InitializeComponent();
        DataContextChanged += FilePlayView_DataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing the handler in OnUnloaded stops the static Rendering event from holding this
        // view.
        CompositionTarget.Rendering += CompositionTarget_Rendering;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        CompositionTarget.Rendering -= CompositionTarget_Rendering;
    }

    private void FilePlayView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is FilePlayViewModel filePlayViewModel)
        {
            // A DataContext of another type keeps the previous view model.
            _filePlayViewModel = filePlayViewModel;
        }
    }

    private void ComboBox_OnDropDownOpened(object sender, EventArgs e)
    {
        _filePlayViewModel?.ReloadPoseScriptFilesList();
    }

    private void CompositionTarget_Rendering(object? sender, EventArgs e)
    {
        if (_filePlayViewModel == null)
            return;
        // While disconnected, the dial and labels keep their last values.
        if (_filePlayViewModel.TurntableClient.IsConnected)
        {
            RotateOfPointTargetValue.Angle = _filePlayViewModel.TurntableClient.TargetValue;
            RotateOfPointTargetStroke.Angle = _filePlayViewModel.TurntableClient.Angle;

            _sb.Clear();
            // For example, 12.3 gives "12.30°".
            _sb.Append(_filePlayViewModel.TurntableClient.Angle.ToString("F2", CultureInfo.InvariantCulture));
            _sb.Append('°');
            TextBlockStroke3739.Text = _sb.ToString();

            _sb.Clear();
            // "N2" adds group separators: 1234.5 gives "1,234.50‰".
            _sb.Append(_filePlayViewModel.TurntableClient.Torque.ToString("N2", CultureInfo.InvariantCulture));
            _sb.Append('‰');
            TextBlockTorque.Text = _sb.ToString();
        }
    }
}
