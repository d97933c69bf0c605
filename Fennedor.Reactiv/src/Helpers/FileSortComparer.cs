/*
 * Sorts file path strings, and media items by their AbsolutePath, in the order the Windows shell
 * uses. Both call StrCmpLogicalW from shlwapi.dll, which compares runs of digits by numeric value,
 * so "file2" comes before "file10". Each comparer exposes a shared, stateless Instance, and both
 * need Windows.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Helpers
{
    public class FileSortComparer : IComparer<string>
    {
        public static FileSortComparer Instance { get; } = new FileSortComparer();

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string psz1, string psz2);

        public int Compare(string left, string right)
        {
            return StrCmpLogicalW(left, right);
        }
    }

    public class MediaItemFileSortComparer : IComparer<MediaItemViewModel>
    {
        public static MediaItemFileSortComparer Instance { get; } = new MediaItemFileSortComparer();

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string psz1, string psz2);

        public int Compare(MediaItemViewModel left, MediaItemViewModel right)
        {
            return StrCmpLogicalW(left.AbsolutePath, right.AbsolutePath);
        }
    }
}
