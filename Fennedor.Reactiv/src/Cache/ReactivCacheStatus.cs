namespace Fennedor.Reactiv.Cache
{
    /// <summary>Outcome of a cache operation (thumbnail, backing document).</summary>
    public enum ReactivCacheStatus
    {
        Success,
        Failed,
        Canceled,
        /// <summary>The source or cache file is in use; the queue tries again later.</summary>
        Locked,
    }

    /// <summary>What a <see cref="ReactivCacheResult"/> reports on: a new thumbnail or a loaded one.</summary>
    public enum ReactivCacheOperation
    {
        Create,
        Load,
    }
}
