namespace Parser.Parsers.Base
{
    /// <summary>
    /// The kind of item a result or playlist entry stands for. Video is the default.
    /// </summary>
    public enum MediaType
    {
        Video,
        Photo
    }
}
