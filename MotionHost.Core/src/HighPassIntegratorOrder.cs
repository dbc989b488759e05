/*
 * Integrator order choices whose numeric values equal the order, two or three.
 */
namespace MotionHost.Core
{
    /// <summary>
    /// 高通积分器的阶数.
    /// </summary>
    public enum HighPassIntegratorOrder : int
    {
        SecondOrder = 2,
        ThirdOrder = 3,
    }
}
