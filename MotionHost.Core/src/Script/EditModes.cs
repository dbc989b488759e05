/*
 * Script editing mode, either Direct or ControlPoints, valued zero and one.
 */
namespace MotionHost.Core.Script
{
    public enum EditModes
    {   
        Direct,
        ControlPoints,
    }
}
