namespace Parser.Parsers
{
    /// <summary>
    /// Static holder for state shared across all Instagram parser instances.
    /// </summary>
    public static class InstagramParser
    {
        /// <summary>
        /// Set while Instagram blocks this machine's requests; InstagramStoryParser then answers ipBlocked.
        /// </summary>
        public static bool Blocked;
    }
}
