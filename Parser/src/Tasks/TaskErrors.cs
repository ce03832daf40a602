namespace Parser.Tasks
{
    /// <summary>
    /// Reason sent with the Error event. Private means an account was needed and no
    /// AuthenticationNeeded handler was attached.
    /// </summary>
    public enum TaskErrors
    {
        None,
        ParseFailed,
        NoLinkFound,
        DownloadFailed,
        ConversionFailed,
        Private,
        NoGoogleAccess
    }
}
