namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// A key for the shell's busy queue (QueueIsBusy/DeQueueIsBusy): each token is its own entry, so
    /// overlapping operations of one owner do not clear each other's busy state. Value names the owner.
    /// </summary>
    public sealed class BusyToken<T>
    {
        public BusyToken(T value)
        {
            this.Value = value;
        }

        public T Value { get; }

        public override string ToString() => $"BusyToken({this.Value})";
    }
}
