// Stand-in for Microsoft.Office.Interop.PowerPoint: the PowerPoint automation interfaces and enums the app's code
// uses (members as its callers use them). PowerPoint is not installed here: an Application object can only come
// from COM activation of PowerPoint's registered class, which fails, so no presentation object is ever handed out.
// Interface IDs are this stand-in's own.
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpFixedFormatType { ppFixedFormatTypeXPS = 1, ppFixedFormatTypePDF = 2 }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000201"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Application
    {
        MsoFileValidationMode FileValidation { get; set; }
        Presentations Presentations { get; }
        DefaultWebOptions DefaultWebOptions { get; }
        void Quit();
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000202"), CoClass(typeof(ApplicationClass))]
    public interface Application : _Application
    {
    }

    /// <summary>PowerPoint's registered application class (the CLSID the app itself uses for PowerPoint).</summary>
    [ComImport, Guid("91493441-5A91-11CF-8700-00AA0060263B")]
    public class ApplicationClass
    {
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000203"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface DefaultWebOptions
    {
        MsoTriState AllowPNG { get; set; }
        MsoTriState ResizeGraphics { get; set; }
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000204"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Presentations : IEnumerable
    {
        int Count { get; }

        Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse, MsoTriState Untitled = MsoTriState.msoFalse,
            MsoTriState WithWindow = MsoTriState.msoTrue);

        bool CanCheckOut(string FileName);
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000205"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Presentation
    {
        Slides Slides { get; }
        void Save();
        void Close();
        bool CanCheckIn();
        void ExportAsFixedFormat(string Path, PpFixedFormatType FixedFormatType);
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000206"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Presentation : _Presentation
    {
    }

    [ComImport, Guid("6F1E7A10-3C2B-4C51-9B70-1D2A5E000207"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Slides : IEnumerable
    {
        int Count { get; }

        /// <summary>Inserts slides SlideStart..SlideEnd of FileName after slide Index (0: at the start); returns the number inserted.</summary>
        int InsertFromFile(string FileName, int Index, int SlideStart = 1, int SlideEnd = -1);
    }
}
