/*
 * Exposes the shared default turntable client for status bindings.
 */
using MotionHost.Core;
namespace MotionHost.ViewModels;

public class TurntableStatusViewModel : ViewModelBase
{
    /// <summary>转台客户端</summary>
    public Devices.TurntableClient TurntableClient => Devices.TurntableClient.Default;
}
