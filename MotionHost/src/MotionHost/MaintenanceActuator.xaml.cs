using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MotionHost.ViewModels;

namespace MotionHost;

public partial class MaintenanceActuator : UserControl
{
    /// <summary>
    /// Constructor
    /// </summary>
    public MaintenanceActuator()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the DataContext is not a MaintenanceLegViewModel, so every handler must check it.
    /// </summary>
    private MaintenanceLegViewModel Leg => DataContext as MaintenanceLegViewModel;

    #region JOG event handlers

    /// <summary>
    /// Fires POSITIVE Jog command on button press
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void PositiveButton_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var leg = Leg;
        // Uses the preview event so the jog starts on press, not on the button's usual click after
        // release.
        if (leg is not null && leg.PositiveDownCommand.CanExecute())
        {
            leg.PositiveDownCommand.Execute();
        }
    }

    /// <summary>
    /// Fires NEGATIVE Jog command on button press
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void NegativeButton_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var leg = Leg;
        if (leg is not null && leg.NegativeDownCommand.CanExecute())
        {
            leg.NegativeDownCommand.Execute();
        }
    }

    /// <summary>
    /// Fires Jog off command on button release
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void JogButton_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Release, lost capture, lost focus and disable all abort, so the actuator stops even when
        // the mouse-up never reaches this button.
        AbortJog();
    }

    /// <summary>
    /// Stops the jog when a Jog button loses mouse capture while it is
    /// still held down.
    /// </summary>
    private void JogButton_OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        AbortJog();
    }

    /// <summary>
    /// Stops the jog when a Jog button loses keyboard focus.
    /// </summary>
    private void JogButton_OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        AbortJog();
    }

    /// <summary>
    /// Stops the jog when a Jog button becomes disabled.
    /// </summary>
    private void JogButton_OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the change to disabled aborts; re-enabling must not stop a jog.
        if (e.NewValue is bool isEnabled && !isEnabled)
        {
            AbortJog();
        }
    }

    /// <summary>
    /// Asks the view model to abort the jog.
    /// </summary>
    private void AbortJog()
    {
        Leg?.AbortJog();
    }
    #endregion
}
