/*
 * Cueing mode selector with explicit values: Flight is 0, Racing is 1.
 */
namespace MotionHost.Core
{
    public enum CueingMode
    {
        Flight = 0,
        Racing = 1,
    }
}
