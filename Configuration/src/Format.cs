/*
 * Plain media kinds, audio or video, with None as the empty choice.
 */
namespace Configuration
{
    public enum Format
    {
        audio,
        video,
        None
    }
}
