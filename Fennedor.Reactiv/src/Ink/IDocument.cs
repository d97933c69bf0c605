using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;

namespace Fennedor.Reactiv.Ink
{
    /// <summary>
    /// An ink writer for one document format (see DocumentControl.SaveInk): SaveDocument writes the
    /// page strokes into dest, SaveNative then turns dest into the file the user keeps under name.
    /// Both return whether they succeeded and a message (a warning on success, a reason on failure).
    /// </summary>
    public interface IDocument
    {
        Task<(bool ok, string reason)> SaveDocument(string source, string dest, List<StrokeCollection> strokes, Size canvasSize);

        Task<(bool ok, string reason)> SaveNative(string filePath, string name);
    }
}
