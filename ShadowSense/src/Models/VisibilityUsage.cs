/*
 * Int-backed, unlike the byte-backed enums beside it; File is 0 and Group is 1.
 */
namespace ShadowSense.Models
{
    public enum VisibilityUsage : int
    {
        File,
        Group,
    }
}
