using System.Windows.Ink;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Ink.Word
{
    /// <summary>
    /// This has all the necessary information to convert form Canvas pixels to PDF points
    /// </summary>
    internal class PositionedStrokeCollection
    {
        /// <summary>
        /// Both properties are set once in the constructor and cannot be changed afterwards.
        /// </summary>
        public StrokeCollection Strokes { get; }
        public Result<WordPageInfo> WordPageInfo { get; }

        public PositionedStrokeCollection(StrokeCollection strokes, Result<WordPageInfo> wordPageInfo)
        {
            Strokes = strokes;
            WordPageInfo = wordPageInfo;
        }
    }
}
