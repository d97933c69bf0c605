using System.Threading.Tasks;
using Fennedor.Reactiv.Helpers;

namespace Fennedor.Reactiv
{
    /// <summary>The document openers of the installed Office suite (through IOOfficeHelper).</summary>
    public static partial class Office
    {
        public static IOOfficeHelper.WordDoc OpenWordDoc(string path, bool openAsReadOnly = true) => IOOfficeHelper.Instance.OpenWordDoc(path, openAsReadOnly);

        public static IOOfficeHelper.ExcelDoc OpenExcel(string path, bool openAsReadOnly = true) => IOOfficeHelper.Instance.OpenExcel(path, openAsReadOnly);

        public static IOOfficeHelper.PowerPointDoc OpenPowerPoint(string path, bool openAsReadOnly = true) => IOOfficeHelper.Instance.OpenPowerPoint(path, openAsReadOnly);

        public static Task<bool> RequiresSharePointCheckinAsync(string workspaceRoot) => IOOfficeHelper.Instance.RequiresSharePointCheckinAsync(workspaceRoot);
    }
}

namespace Fennedor.Helpers.IO
{
    /// <summary>
    /// The Office document openers as the file-IO code names them (Fennedor.Helpers.IO.Office.X),
    /// the same as Fennedor.Reactiv.Office.
    /// </summary>
    public static class Office
    {
        public static IOOfficeHelper.WordDoc OpenWordDoc(string path, bool openAsReadOnly = true) => Fennedor.Reactiv.Office.OpenWordDoc(path, openAsReadOnly);

        public static IOOfficeHelper.PowerPointDoc OpenPowerPoint(string path, bool openAsReadOnly = true) => Fennedor.Reactiv.Office.OpenPowerPoint(path, openAsReadOnly);
    }
}
