/*
 * Carries a node number and the spaced hex text of one reply.
 */
namespace MotionHost.Core;

public class SDOMessage
{
    public int Index { get; set; }
    public string Msg { get; set; } = "";
}
