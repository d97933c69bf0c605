using System;
using System.Collections.Generic;
using System.Linq;

namespace Fennedor.Reactiv.Helpers
{
    /// <summary>
    /// The files a dialog offers: PROMask is a Win32 filter string ("Images|*.png;*.jpg"), IWBMask
    /// the same extensions as a set (".png"); an empty set stands for every file.
    /// </summary>
    public class FileMasks
    {
        public static readonly FileMasks All = new FileMasks("All files (*.*)", new string[0]);
        public static readonly FileMasks Images = new FileMasks("Images", ReactivSuite.ImageFiles);
        public static readonly FileMasks ImagesAndVideos = new FileMasks("Images and videos", ReactivSuite.ImageFiles.Concat(ReactivSuite.VideoFiles));
        public static readonly FileMasks Supported = new FileMasks("Supported files", ReactivSuite.SupportedFiles);

        public FileMasks(string description, IEnumerable<string> extensions)
        {
            IWBMask = new HashSet<string>(extensions, StringComparer.OrdinalIgnoreCase);
            PROMask = description + "|" + (IWBMask.Count == 0 ? "*.*" : string.Join(";", IWBMask.Select(x => "*" + x)));
        }

        /// <summary>Win32 filter string: description|patterns.</summary>
        public string PROMask { get; }

        /// <summary>The extensions offered (with the dot); empty for every file.</summary>
        public HashSet<string> IWBMask { get; }
    }
}
