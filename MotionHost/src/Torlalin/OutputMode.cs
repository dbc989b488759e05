/*
 * Lists two output targets, File and Http, with fixed values 0 and 1.
 */
namespace Torlalin
{
    public enum OutputMode
    {
        File = 0,
        Http = 1,
    }
}
