namespace Parser.Parsers.Base
{
    /// <summary>
    /// Identifies a parser's site. The base class reports Other unless a parser overrides it.
    /// </summary>
    public enum ParserId
    {
        Other,
        DefaultParser,
        Embedded,
        YouTube,
        facebook,
        Twitter,
        Break,
        Mixcloud,
        MixcloudPlaylist,
        SoundCloudSet,
        Tudou,
        TudouListplay,
        InstagramStory
    }
}
