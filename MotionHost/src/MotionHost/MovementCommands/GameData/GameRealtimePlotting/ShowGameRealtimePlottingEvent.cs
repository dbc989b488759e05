using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;

namespace MotionHost;

/// <summary>
/// Asks the shell to show the game data plot (a window in the classic shell, a pane in the custom
/// layout). <see cref="ShowCommand"/> publishes it; the game data view's plot button uses it.
/// </summary>
public class ShowGameRealtimePlottingEvent : PubSubEvent
{
    public static ICommand ShowCommand { get; } = new DelegateCommand(
        () => ContainerLocator.Container.Resolve<IEventAggregator>().GetEvent<ShowGameRealtimePlottingEvent>().Publish());
}
