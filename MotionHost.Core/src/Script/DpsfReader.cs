/*
 * Declares an internal reader type with no members.
 */
namespace MotionHost.Core.Script;

class DpsfReader {
}
