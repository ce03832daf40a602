namespace Parser.Tasks
{
    /// <summary>
    /// Waiting covers both queued and parsing. The queues skip Deleted tasks when they dequeue
    /// them.
    /// </summary>
    public enum TaskStatus
    {
        Waiting,
        Downloading,
        Converting,
        Complete,
        Failed,
        Deleted
    }
}
