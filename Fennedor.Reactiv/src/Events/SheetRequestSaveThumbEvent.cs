/*
 * Message asking for a thumbnail save for the sheet with the given integer id.
 */
namespace Fennedor.Reactiv.Events
{
        public class SheetRequestSaveThumbEvent
        {
                public SheetRequestSaveThumbEvent(int sheetId)
                {
                        SheetId = sheetId;
                }

                public int SheetId { get; private set; }
        }
}
