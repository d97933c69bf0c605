using System;
using Microsoft.Win32;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// The installed Office suite, as the app sees it. (Partial: the document openers live with the
    /// document code.)
    /// </summary>
    public static partial class Office
    {
        private static readonly string[] ProgIds = { "Word.Application", "PowerPoint.Application", "Excel.Application" };

        /// <summary>
        /// Major version of the installed Office (16 for "Word.Application.16"), taken from the
        /// registered CurVer of Word, PowerPoint or Excel; 0 when none is registered.
        /// </summary>
        public static int Version
        {
            get
            {
                foreach (var progId in ProgIds)
                {
                    try
                    {
                        using (var key = Registry.ClassesRoot.OpenSubKey(progId + "\\CurVer"))
                        {
                            var curVer = key?.GetValue(null) as string;
                            if (string.IsNullOrEmpty(curVer))
                                continue;

                            int dot = curVer.LastIndexOf('.');
                            if (dot >= 0 && int.TryParse(curVer.Substring(dot + 1), out int version))
                                return version;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                return 0;
            }
        }

        public static bool IsInstalled => Version > 0;
    }
}
