/*
 * Orders folders and media items for display by one sort option chosen at construction: name
 * ascending or descending, or media timestamp ascending or descending. Names are compared through
 * a delegate picked once from the culture. For zh-CHS and zh-CHT it is a culture-aware,
 * case-insensitive string compare. For every other culture it is the Windows CompareStringEx call,
 * which reads digits as numbers. When the chosen key ties, both Compare overloads fall back to a
 * case-insensitive compare of AbsolutePath, so distinct entries rarely compare equal. Media items
 * are grouped by MediaItemType before any key is used.
 */
using PdfiumViewer;
using ReactiveUI;
using Spire.Pdf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Timers;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Resources;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// One instance serves both comparer interfaces, so folders and items sorted with it follow the
    /// same option and culture.
    /// </summary>
    public class CompareMediaItems : IComparer<FolderViewModel>, IComparer<MediaItemViewModel>
    {
        public CompareMediaItems(SortOption so, CultureInfo ci)
        {
            sortOption = so;
            cultureInfo = ci;

            // This is an exact, case-sensitive match on the culture name, so any other Chinese
            // culture name, such as zh-CN, takes the natural compare.
            if (ci.Name.Equals("zh-CHS") || ci.Name.Equals("zh-CHT"))
            {
                naturalCompareFcn = RegularCompareString;
            }
            else
            {
                naturalCompareFcn = NaturalCompareString;
            }

            return;
        }

        public SortOption SortOption { get { return (sortOption); } }

        public CultureInfo CultureInfo { get { return (cultureInfo); } }

        public int Compare(FolderViewModel left, FolderViewModel right)
        {
            int result;
            switch (sortOption)
            {
                case SortOption.NameAscending:
                    result = naturalCompareFcn(left.Name, right.Name);
                    break;

                case SortOption.NameDescending:
                    // Descending reverses only the key order; the path tie-break below still runs
                    // ascending.
                    result = -1 * naturalCompareFcn(left.Name, right.Name);
                    break;

                case SortOption.DateTimeDescending:
                    result = -1 * DateTime.Compare(left.MediaTimestamp, right.MediaTimestamp);
                    break;

                case SortOption.DateTimeAscending:
                    result = DateTime.Compare(left.MediaTimestamp, right.MediaTimestamp);
                    break;

                // An unlisted option leaves every pair tied, so entries end up ordered by path
                // alone.
                default:
                    result = 0;
                    break;
            }

            // Absolutepaths are unique, hence resolve any ties
            if (result == 0)
            {
                // Example: two folders both named "Trip" at different paths tie on name under
                // NameAscending, so their paths decide. This always uses the regular compare,
                // whatever the culture.
                result = RegularCompareString(left.AbsolutePath, right.AbsolutePath);
            }

            return (result);
        }

        public int Compare(MediaItemViewModel left, MediaItemViewModel right)
        {
            int result = left.MediaItemType.CompareTo(right.MediaItemType); // folder comes before item
            // Only items of the same type reach the sort option. Across types, the type order wins
            // even under a descending option.
            if (result == 0)
            {
                switch (sortOption)
                {
                    case SortOption.NameAscending:
                        result = naturalCompareFcn(left.Name, right.Name);
                        break;

                    case SortOption.NameDescending:
                        result = -1 * naturalCompareFcn(left.Name, right.Name);
                        break;

                    case SortOption.DateTimeDescending:
                        result = -1 * DateTime.Compare(left.MediaTimestamp, right.MediaTimestamp);
                        break;

                    case SortOption.DateTimeAscending:
                        result = DateTime.Compare(left.MediaTimestamp, right.MediaTimestamp);
                        break;

                    default:
                        result = 0;
                        break;
                }

                // Absolutepaths are unique, hence resolve any ties
                if (result == 0)
                {
                    result = RegularCompareString(left.AbsolutePath, right.AbsolutePath);
                }
            }

            return (result);
        }

        private int RegularCompareString(string left, string right)
        {
            // Null sorts before any string and two nulls are equal, so a missing name or path
            // never reaches string.Compare.
            if (left == null)
            {
                if (right == null)
                {
                    return (0);
                }
                else
                {
                    return (-1);
                }
            }
            else
            {
                if (right == null)
                {
                    return (1);
                }
            }

            // The compare is culture-aware and ignores case, so paths that differ only in case
            // compare equal.
            int result = string.Compare(left, right, cultureInfo, CompareOptions.IgnoreCase);

            return (result);
        }

        private int NaturalCompareString(string left, string right)
        {
            if (left == null)
            {
                if (right == null)
                {
                    return (0);
                }
                else
                {
                    return (-1);
                }
            }
            else
            {
                if (right == null)
                {
                    return (1);
                }
            }

            // Lengths are passed explicitly and no version information is given. DigitsAsNumbers
            // makes "img2" sort before "img10", where a plain compare puts "img10" first because
            // '1' precedes '2'.
            int result = CompareStringEx(cultureInfo.Name, Options.IgnoreCase | Options.DigitsAsNumbers, left, left.Length, right, right.Length, IntPtr.Zero, IntPtr.Zero, 0);
            // CompareStringEx reports 1, 2 or 3 for less, equal or greater; these are mapped onto
            // the -1, 0, 1 results IComparer expects, and any other value lands in the default
            // branch.
            switch (result)
            {
                case CSTR_LESS_THAN:
                    result = -1;
                    break;

                case CSTR_EQUAL:
                    result = 0;
                    break;

                case CSTR_GREATER_THAN:
                    result = 1;
                    break;

                default:
                    result = GetLastError();
                    result = 1; // don't really know what went wrong, so just return greater than so that regular items come before
                    break;
            }

            return (result);
        }

        /// <summary>
        /// The signature is shared by RegularCompareString and NaturalCompareString so the
        /// constructor can bind either one.
        /// </summary>
        private delegate int CompareFcn(string left, string right);

        /// <summary>
        /// These bit flags are passed straight through to CompareStringEx; only IgnoreCase and
        /// DigitsAsNumbers are combined here.
        /// </summary>
        [Flags]
        internal enum Options : int
        {
            None = 0x00000000,
            IgnoreCase = 0x00000001,  // Ignores the case.
            IgnoreNonSpace = 0x00000002,  // Ignores nonspacing characters (accents, diacritics).
            IgnoreSymbols = 0x00000004,  // Ignores symbols, such as currency symbols and white-space characters.
            LinguisticIgnoreCase = 0x00000010,  // Linguistically appropriate 'ignore case'.
            LinguisticIgnoreDiacratic = 0x00000020,  // Linguistically appropriate 'ignore diacritic'.
            IgnoreKanaType = 0x00010000,  // Ignores kanatype.
            IgnoreWidth = 0x00020000,  // Ignores width.
            LinguisticCasing = 0x08000000,  // Linguistically appropriate casing
            StringSort = 0x00001000,  // If set, uses string sort method, else uses word sort method.
            DigitsAsNumbers = 0x00000008,  // Treats digits as numbers.
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern int CompareStringEx([MarshalAs(UnmanagedType.LPWStr)] string localeName, [MarshalAs(UnmanagedType.U4)] Options flags,
                                                   [MarshalAs(UnmanagedType.LPWStr)] string str1, int count1, [MarshalAs(UnmanagedType.LPWStr)] string str2, int count2,
                                                   IntPtr versionInformation, IntPtr reserved, int param);

        [DllImport("kernel32.dll", SetLastError = false)]
        internal static extern int GetLastError();

        /// <summary>
        /// Return codes of CompareStringEx, matched in NaturalCompareString.
        /// </summary>
        internal const int CSTR_LESS_THAN = 1;
        internal const int CSTR_EQUAL = 2;
        internal const int CSTR_GREATER_THAN = 3;        // doesn't need to be all of these

        internal const int ERROR_INVALID_FLAGS = 1004;
        internal const int ERROR_INVALID_PARAMETER = 87;

        internal static readonly string LOCALE_NAME_USER_DEFAULT = null;
        internal static readonly string LOCALE_NAME_INVARIANT = string.Empty;
        internal static readonly string LOCALE_NAME_SYSTEM_DEFAULT = "!sys-default-locale";

        private SortOption sortOption;
        private CultureInfo cultureInfo;

        /// <summary>
        /// Bound once in the constructor and used for Name keys only; AbsolutePath tie-breaks
        /// always use RegularCompareString.
        /// </summary>
        private CompareFcn naturalCompareFcn;
    }
}
