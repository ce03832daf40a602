/*
 * Lists the handling modes for live video, from Current through Together.
 */
namespace Configuration
{
    public enum LiveVideoMode
    {
        Current,
        Begnining,
        Separated,
        Together
    }
}
