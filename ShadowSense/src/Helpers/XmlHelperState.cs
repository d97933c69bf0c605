/*
 * Two-valued result where Failed is 0, the default, and OK is 1.
 */
namespace ShadowSense.Helpers
{
    internal enum XmlHelperState : byte
    {
        Failed,
        OK,
    }
}
