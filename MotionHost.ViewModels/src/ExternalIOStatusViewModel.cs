/*
 * Exposes the shared default external IO client to views so they can bind to its status.
 */
using MotionHost.Core;
using MotionHost.Devices.ExternalIODevice;

namespace MotionHost.ViewModels
{
    /// <summary>
    /// 视图模型IO接口状态
    /// </summary>
    public class ExternalIOStatusViewModel : ViewModelBase
    {
        public ExternalIOClient ExternalIOClient => ExternalIOClient.Default;
    }
}
