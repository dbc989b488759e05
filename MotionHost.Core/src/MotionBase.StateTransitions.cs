namespace MotionHost.Core;

public partial class MotionBase
{
}
