/*
 * Collects text lines from the motion base for display: printed messages, and fixed localized
 * notices when self-check starts, is aborted or completes. Each event handler marshals onto the UI
 * dispatcher before touching the collection, and AddMessage keeps only the newest lines.
 */
using MotionHost.Core;
using Prism.Commands;
using System.Collections.ObjectModel;

namespace MotionHost.ViewModels;

public class PrintViewModel : ViewModelBase
{
    /// <summary>
    /// Looks up a localized string and falls back to the key itself when no resource is found or no
    /// lookup is installed.
    /// </summary>
    private static string L(string key) =>
        CrossPlatform.CurrentPlatform.GetResource?.Invoke(key) as string ?? key;

    public ObservableCollection<string> Messages { get; } = new ObservableCollection<string>();
    public MotionBase MotionBase { get; }

    private DelegateCommand? _clearCommand;
    public DelegateCommand ClearCommand => _clearCommand ?? (_clearCommand = new DelegateCommand(() =>
    {
        Messages.Clear();
    }));

    public PrintViewModel(MotionBase motionBase)
    {
        MotionBase = motionBase;
        MotionBase.PrintMessageReceived += MotionBase_PrintMessageReceived;
        MotionBase.SelfChecking += MotionBase_SelfChecking;
        MotionBase.SelfCheckingAborted += MotionBaseSelfCheckingAborted;
        MotionBase.SelfCheckCompleted += MotionBase_SelfCheckCompleted;
    }

    private void MotionBase_PrintMessageReceived(object sender, string e)
    {
        // If the platform has no UI dispatcher, the message is dropped rather than added from the
        // event thread.
        CrossPlatform.CurrentPlatform.UIDispatcherInvoke?.Invoke(() =>
        {
            AddMessage(e);
        });
    }

    private void MotionBase_SelfChecking(object sender, EventArgs e)
    {
        CrossPlatform.CurrentPlatform.UIDispatcherInvoke?.Invoke(() =>
        {
            AddMessage(L("LangResSelfChecking"));
        });
    }

    private void MotionBaseSelfCheckingAborted(object sender, EventArgs e)
    {
        CrossPlatform.CurrentPlatform.UIDispatcherInvoke?.Invoke(() =>
        {
            AddMessage(L("LangResSelfCheckingAborted"));
        });
    }

    private void MotionBase_SelfCheckCompleted(object sender, EventArgs e)
    {
        CrossPlatform.CurrentPlatform.UIDispatcherInvoke?.Invoke(() =>
        {
            AddMessage(L("LangResSelfCheckCompleted"));
        });
    }

    private void AddMessage(string e)
    {
        Messages.Add(e.Trim());

        // Caps the list at 18 entries: adding a 19th removes the oldest one.
        if (Messages.Count > 18)
        {
            Messages.RemoveAt(0);
        }
    }
}
