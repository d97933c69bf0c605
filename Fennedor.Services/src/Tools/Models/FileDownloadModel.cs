/*
 * One node of a file and folder tree used for downloads. It is a ReactiveObject, so each setter
 * raises a change notification through RaiseAndSetIfChanged, and only when the value actually
 * differs. Children and Parent link the tree in both directions, but setting one does not update
 * the other, so whoever builds the tree must assign both.
 */
using ReactiveUI;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Fennedor.Services.Tools.Helpers;

namespace Fennedor.Services.Tools.Models
{
    public class FileDownloadModel : ReactiveObject
    {
        string _Name;
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Name, value);
            }
        }

        long _Size;
        public long Size
        {
            get
            {
                return _Size;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Size, value);
            }
        }

        /// <summary>
        /// Replacing the list raises a notification, but adding to the existing list does not,
        /// since List&lt;T&gt; raises no events of its own.
        /// </summary>
        List<FileDownloadModel> _Children;
        public List<FileDownloadModel> Children
        {
            get
            {
                return _Children;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Children, value);
            }
        }

        string _Path;
        public string Path
        {
            get
            {
                return _Path;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Path, value);
            }
        }

        /// <summary>
        /// bool? allows null as a third value besides true and false; new nodes start as true.
        /// </summary>
        bool? _Selected = true;
        public bool? Selected
        {
            get
            {
                return _Selected;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Selected, value);
            }
        }

        bool _Expanded;
        public bool Expanded
        {
            get
            {
                return _Expanded;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Expanded, value);
            }
        }

        FileDownloadModel _Parent;
        public FileDownloadModel Parent
        {
            get
            {
                return _Parent;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Parent, value);
            }
        }

        bool _IsFile;
        public bool IsFile
        {
            get
            {
                return _IsFile;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsFile, value);
            }
        }

        /// <summary>
        /// For example: "Name=a.txt, Size=12, IsFile=True, Selected=True". A null Selected prints
        /// as empty.
        /// </summary>
        public override string ToString()
        {
            return $"Name={Name}, Size={Size}, IsFile={IsFile}, Selected={Selected}";
        }
    }
}
