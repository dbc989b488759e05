/*
 * Abstraction through which core code asks the platform layer to open two windows.
 */
namespace MotionHost.Core.Platform
{
    public interface IPopupService
    {
        /// <summary>打开实时绘图窗口.</summary>
        void OpenRealtimePlotting();

        /// <summary>打开信号测试窗口.</summary>
        void OpenSignal();
    }
}
