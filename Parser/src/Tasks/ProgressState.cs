namespace Parser.Tasks
{
    /// <summary>
    /// State carried by a progress event. Fail sends Error and FireComplete sends Complete.
    /// </summary>
    public enum ProgressState
    {
        None,
        Starting,
        Processing,
        Converting,
        Complete,
        Error
    }
}
