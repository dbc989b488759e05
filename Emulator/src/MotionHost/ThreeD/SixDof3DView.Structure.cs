namespace MotionHost.ThreeD;

public partial class SixDof3DView
{
    /// <summary>
    /// The platform layout the view and the emulator's kinematics are built with.
    /// </summary>
    public static class Structure
    {
        /// <summary>
        /// Hinge angles (rad) of the base hinges 0-5 and the moving hinges 6-11: the layout
        /// MotionBase applies after reading Hardware.json, so the host's forward kinematics give
        /// back the pose the emulator moves to.
        /// </summary>
        public static readonly float[] BasePos =
        [
            -float.Pi * 2 / 3, -float.Pi * 2 / 3, 0, 0, float.Pi * 2 / 3, float.Pi * 2 / 3,
            float.Pi, -float.Pi / 3, -float.Pi / 3, float.Pi / 3, float.Pi / 3, float.Pi,
        ];
    }
}
