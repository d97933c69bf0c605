namespace Fennedor.Reactiv.Watcher
{
    /// <summary>The kind of file-system change a ReactivWatcherChange reports.</summary>
    public enum ReactivWatcherChangeType
    {
        Created,
        Changed,
        Deleted,
        Renamed
    }
}
