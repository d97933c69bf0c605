namespace Fennedor.Controls
{
    public class PlatformOperations : IPlatformOperations
    {
        /// <inheritdoc/>
        public string GetOrientation()
        {
            // This platform reports no orientation, so callers get null.
            return null;
        }
    }
}
