/*
 * Message pairing a thumbnail path with the absolute path of the item it belongs to.
 */
namespace Fennedor.Reactiv.Events
{
    public class ReplaceThumbEvent
    {
        public ReplaceThumbEvent(string path, string abs)
        {
            ThumbPath = path;
            AbsolutePath = abs;
        }
        public string ThumbPath { get; private set; }
        public string AbsolutePath { get; private set; }
    }
}
