using System.Runtime.InteropServices;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>Releases Office COM objects (application, documents) so their process can end.</summary>
    public static class ComRelease
    {
        /// <summary>Drops every runtime-callable-wrapper reference of each COM object; other objects and nulls are skipped.</summary>
        public static void FinalReleaseComObjects(params object[] comObjects)
        {
            if (comObjects == null)
                return;
            foreach (var comObject in comObjects)
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                    Marshal.FinalReleaseComObject(comObject);
            }
        }
    }
}
