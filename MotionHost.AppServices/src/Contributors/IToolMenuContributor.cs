/*
 * Contract for a component that supplies entries for the host's tool menu.
 */
namespace MotionHost.AppServices.Contributors;

public interface IToolMenuContributor
{
    IEnumerable<ToolMenuItem> GetMenuItems();
}
