/*
 * Holds an id, a direction and a byte payload, all set by the constructor; the array reference is
 * kept as passed, so its contents can still change.
 */
namespace ShadowSense.Models
{
    public class FeatureQueue
    {
        public FeatureQueue ( byte id, FeatureQueueMode direction, byte[] data )
        {
            this.Id = id;
            this.Direction = direction;
            this.Data = data;
        }

        public FeatureQueueMode Direction { get; private set; }

        public byte[] Data { get; private set; }

        public byte Id { get; private set; }
    }
}
