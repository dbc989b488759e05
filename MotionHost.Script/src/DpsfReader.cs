/*
 * Declares an empty internal class with no members in this namespace.
 */
namespace MotionHost.Script;

internal class DpsfReader
{
}
