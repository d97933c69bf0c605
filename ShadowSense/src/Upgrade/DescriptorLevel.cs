/*
 * Byte constants 0 to 2 for descriptor levels, from Configuration down to Endpoint.
 */
namespace ShadowSense.Upgrade
{
    internal static class DescriptorLevel
    {
        public const byte Configuration = 0;
        public const byte InterfaceAltSet = 1;
        public const byte Endpoint = 2;
    }
}
