/*
 * Prism pub-sub event that carries a ScriptViewerViewModel from publishers to subscribers.
 */
using MotionHost.ViewModels.Tools;
using Prism.Events;

namespace MotionHost.Modules.Joystick.ViewModels;

public class ShowScriptViewerEvent: PubSubEvent<ScriptViewerViewModel>
{
    public ShowScriptViewerEvent() : base()
    {
    }
}
