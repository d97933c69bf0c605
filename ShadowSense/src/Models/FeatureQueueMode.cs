/*
 * Read is 0, so an unset field of this type reads as Read.
 */
namespace ShadowSense.Models
{
    public enum FeatureQueueMode : byte
    {
        Read,
        Write,
    }
}
