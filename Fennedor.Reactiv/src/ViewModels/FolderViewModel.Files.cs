using System;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    public partial class FolderViewModel
    {
        /// <summary>
        /// Makes the item view model for a file by its kind (image, video, spreadsheet, document,
        /// web link, sticky note), pointing at the file; null for an empty path or a file kind the
        /// canvas cannot show.
        /// </summary>
        public static MediaItemViewModel CreateFileObject(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            MediaItemViewModel item;
            if (ReactivSuite.IsImageFile(path))
                item = new ImageViewModel();
            else if (ReactivSuite.IsVideoFile(path))
                item = new VideoItemViewModel();
            else if (ReactivSuite.IsExcelFile(path))
                item = new SpreadsheetViewModel();
            else if (ReactivSuite.IsDocumentFile(path))
                item = new DocumentViewModel();
            else if (ReactivSuite.IsWebFile(path))
                item = new WebViewModel();
            else if (ReactivSuite.IsStickyNoteFile(path))
                item = new StickyNoteViewModel(false, true, false, null);
            else
                return null;

            item.AbsolutePath = path;
            item.OriginalPath = path;
            item.Path = path;
            item.Name = System.IO.Path.GetFileName(path);
            item.UpdateMissingFileFlag();

            // A web link keeps its address in the link file.
            if (item is WebViewModel web && ReactivSuite.IsUrlFile(path) && !web.SourceFileMissing)
                web.LoadUrl.Execute(path).Subscribe(_ => { }, _ => { });

            return item;
        }
    }
}
