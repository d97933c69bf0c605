/*
 * Carries one update's version, description and file name as plain settable properties.
 */
namespace Fennedor.Services.Tools.Internal.Common
{
    /// <summary>
    /// Update model
    /// </summary>
    public class UpdateModel
    {
        public string Version { get; set; }
        public string Description { get; set; }
        public string Filename { get; set; }
    }
}
