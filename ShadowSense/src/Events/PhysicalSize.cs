/*
 * Immutable width and height pair; the values are stored as given, with no range checks.
 */
namespace ShadowSense.Events
{
    public class PhysicalSize
    {
        public PhysicalSize(int width, int height)
        {
            this.Width = width;
            this.Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }
}
