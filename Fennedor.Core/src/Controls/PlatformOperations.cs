/*
 * Reports no orientation to ReactiveUI by always returning null.
 */
namespace Fennedor.Controls
{
    public class PlatformOperations : ReactiveUI.IPlatformOperations
    {
        /// <inheritdoc/>
        public string GetOrientation()
        {
            return null;
        }
    }
}
