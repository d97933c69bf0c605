/*
 * Adds a SheetCollection extension that finds a sheet's position by exact, case-sensitive name
 * comparison.
 */
using DevExpress.Spreadsheet;

namespace Fennedor.Reactiv.Services.Media
{
    /// <summary>
    /// Spreadsheet extension methods.
    /// </summary>
    static class DocUtils
    {
        public static int SheetNameToIndex(this SheetCollection sheets, string sheetName)
        {
            for (var i = 0; i < sheets.Count; ++i)
            {
                if (sheets[i].Name == sheetName)
                {
                    return i;
                }
            }

            // Returns -1 when no sheet matches, including when the collection is empty; if names
            // repeat, the first match wins.
            return -1;
        }
    }
}
