/*
 * Lists the automatic detection modes, including two playlist-specific variants.
 */
namespace Configuration
{
    public enum AutoDetectMode
    {
        On,
        AskMe,
        Off,
        OnPlaylistRule,
        OnPlaylistNo
    }
}
