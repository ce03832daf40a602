/*
 * Lists the choosable download kinds: audio, video, none, or a playlist.
 */
namespace Configuration
{
    public enum ChooseFormat
    {
        audio,
        video,
        None,
        Playlist
    }
}
