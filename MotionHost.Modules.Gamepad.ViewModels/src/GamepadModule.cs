/*
 * Adds a gamepad entry to the movement-command menu when the module initialises. It resolves the
 * shared MovementCommandsViewModel and MotionBase from the container. It then adds a category that
 * navigates to GamepadView, takes its header text from platform resources and hides itself while
 * the base reports STATE_ActuatorFollowUp.
 */
using System;
using MotionHost.Core;
using MotionHost.ViewModels;
using MotionHost.ViewModels.MovementCommands;
using Prism.Ioc;
using Prism.Modularity;

namespace MotionHost.Modules.Gamepad.ViewModels;

public class GamepadModule : IModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
        var movementCommandsVm = containerProvider.Resolve<MovementCommandsViewModel>();
        var motionBase = containerProvider.Resolve<MotionBase>();
        // Both lambdas are evaluated on each call, so the header follows the current resource
        // lookup and visibility follows the live StatusWord rather than the value at
        // initialisation.
        movementCommandsVm.AddCategory(new MovementCategoryItem
        {
            HeaderProvider = () => GetResourceString("LangResGamepad_Caps"),
            IconData = $"m 466.3,248.9 c -21.2,-88.5 -43.6,-135.5 -88.5,-148.8 -9.8,-2.9 -18.1,-4 -25.7,-4 -27.6,0 -46.9,14.7 -96.1,14.7 -49.2,0 -68.5,-14.7 -96.1,-14.7 -7.7,0 -16,1.1 -25.7,4 -44.9,13.3 -67.3,60.4 -88.5,148.8 -21.2,88.5 -17.3,152.4 7.7,164.3 4.1,1.9 8.2,2.8 12.5,2.8 21.7,0 45.1,-23.8 67.7,-52 25.7,-32.1 32.1,-33 110.3,-33 h 24.3 c 78.1,0 84.6,0.8 110.3,33 22.5,28.2 46,52 67.7,52 4.2,0 8.4,-0.9 12.5,-2.8 24.9,-12 28.7,-75.9 7.6,-164.3 z M 135.2,263.6 C 113.6,263.6 96,245.8 96,224 c 0,-21.8 17.6,-39.6 39.2,-39.6 21.7,0 39.2,17.8 39.2,39.6 0.1,21.9 -17.5,39.6 -39.2,39.6 z m 172.9,-19.5 c -11.1,0 -20.1,-9 -20.1,-20.1 0,-11.1 9,-20.1 20.1,-20.1 11.1,0 20.1,9 20.1,20.1 0,11.1 -9,20.1 -20.1,20.1 z M 352,288 c -11.1,0 -20.1,-9 -20.1,-20 0,-11.2 9,-20.1 20.1,-20.1 11.1,0 20.1,8.9 20.1,20.1 0,11 -9,20 -20.1,20 z m 0,-87.8 c -11.1,0 -20.1,-9 -20.1,-20.1 0,-11.1 9,-20.1 20.1,-20.1 11.1,0 20.1,9 20.1,20.1 0,11.1 -9,20.1 -20.1,20.1 z m 43.9,43.9 c -11.1,0 -20.1,-9 -20.1,-20.1 0,-11.1 9,-20.1 20.1,-20.1 11.1,0 20.1,9 20.1,20.1 0,11.1 -9,20.1 -20.1,20.1 z M 135.1,204.6 c -10.7,0 -19.3,8.7 -19.3,19.4 0,10.7 8.7,19.4 19.3,19.4 10.6,0 19.3,-8.7 19.3,-19.4 0,-10.7 -8.6,-19.4 -19.3,-19.4 z",
            ViewName = "GamepadView",
            DisplayOrder = 5,
            VisibilityPredicate = () => motionBase.StatusWord != Core.Enums.eState.STATE_ActuatorFollowUp
        });
    }

    /// <summary>
    /// Looks the key up through the platform's GetResource and returns the result only if it is a
    /// string; a null or non-string result falls back to the key itself, so an unknown
    /// "LangResGamepad_Caps" comes back as "LangResGamepad_Caps".
    /// </summary>
    internal static string GetResourceString(string key)
    {
        return ((Func<string, object>)CrossPlatform.CurrentPlatform.GetResource)?.Invoke(key) as string ?? key;
    }
}
