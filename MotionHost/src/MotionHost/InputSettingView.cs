/*
 * A settings row for one input signal exposes a title, an on/off state, the chosen signal and a
 * chosen file item as bindable dependency properties. It also refreshes the pose script file list
 * whenever its combo box opens. The file-play view model it calls is taken from the DataContext
 * whenever the DataContext becomes an InputSignalsViewModel, so the refresh does nothing until
 * such a context has been set.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MotionHost;

public partial class InputSettingView : UserControl
{
    /// <summary>
    /// Cached from the DataContext; it is not cleared when the DataContext changes to another type,
    /// so the last matching one stays in use.
    /// </summary>
    private ViewModels.MovementCommands.FilePlayViewModel _filePlayViewModel;

    public InputSettingView()
    {
        InitializeComponent();

        DataContextChanged += InputSettingView_DataContextChanged;
    }

    #region Dependency Property Definitions

    /// <summary>
    /// Defaults to an empty string; its change callback does nothing, so the value only matters
    /// through bindings.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(InputSettingView),
            new PropertyMetadata(string.Empty, TitlePropertyChanged)
        );

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    private static void TitlePropertyChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
    }
    #endregion

    #region Dependency Property Definitions
    /// <summary>
    /// Defaults to false; its change callback does nothing.
    /// </summary>
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(
            nameof(IsOn),
            typeof(bool),
            typeof(InputSettingView),
            new PropertyMetadata(false, IsOnPropertyChanged)
        );

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    private static void IsOnPropertyChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
    }

    #endregion


    #region Dependency Property Definitions

    /// <summary>
    /// Nullable so the row can show no signal selected, which is also the default.
    /// </summary>
    public static readonly DependencyProperty IOSignalProperty =
        DependencyProperty.Register(
            nameof(IOSignal),
            typeof(ViewModels.Settings.InputSignals?),
            typeof(InputSettingView),
            new PropertyMetadata(null, IOSignalPropertyChanged)
        );

    public ViewModels.Settings.InputSignals? IOSignal
    {
        get => (ViewModels.Settings.InputSignals?)GetValue(IOSignalProperty);
        set => SetValue(IOSignalProperty, value);
    }

    private static void IOSignalPropertyChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
    }

    #endregion

    #region Dependency Property Definitions
    /// <summary>
    /// Defaults to null; its change callback does nothing, so selection is handled purely through
    /// binding.
    /// </summary>
    public static readonly DependencyProperty FileListItemProperty =
        DependencyProperty.Register(
            nameof(FileListItem),
            typeof(ViewModels.FileListItem),
            typeof(InputSettingView),
            new PropertyMetadata(null, FileListItemPropertyChanged)
        );

    public ViewModels.FileListItem FileListItem
    {
        get => (ViewModels.FileListItem)GetValue(FileListItemProperty);
        set => SetValue(FileListItemProperty, value);
    }

    private static void FileListItemPropertyChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
    }
    #endregion

    private void InputSettingView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Any other DataContext type leaves the cached view model unchanged.
        if (DataContext is ViewModels.InputSignalsViewModel vm)
        {
            _filePlayViewModel = vm.FilePlayViewModel;
        }
    }

    private void ComboBox_OnDropDownOpened(object sender, EventArgs e)
    {
        // Reloading on every open keeps the drop-down in step with files added or removed since
        // the last look.
        _filePlayViewModel?.ReloadPoseScriptFilesList();
    }
}
