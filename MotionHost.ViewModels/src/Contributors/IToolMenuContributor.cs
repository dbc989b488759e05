/*
 * Lets a component supply the ToolMenuItem entries it adds to a menu.
 */
namespace MotionHost.ViewModels.Contributors;

public interface IToolMenuContributor
{
    IEnumerable<ToolMenuItem> GetMenuItems();
}
