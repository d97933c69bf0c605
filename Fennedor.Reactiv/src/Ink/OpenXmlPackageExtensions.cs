using System.IO.Packaging;
using System.Reflection;
using DocumentFormat.OpenXml.Packaging;

namespace Fennedor.Reactiv.Ink
{
    /// <summary>
    /// The ink writers add InkML parts and their relationships straight into the System.IO.Packaging
    /// package under an Office document. DocumentFormat.OpenXml 2.20 still holds that package but
    /// marks its <c>Package</c> property obsolete as an error; this reads the same property.
    /// </summary>
    internal static class OpenXmlPackageExtensions
    {
        private static readonly PropertyInfo PackageProperty =
            typeof(OpenXmlPackage).GetProperty("Package", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public static Package GetPackage(this OpenXmlPackage openXmlPackage)
        {
            return (Package)PackageProperty.GetValue(openXmlPackage);
        }
    }
}
