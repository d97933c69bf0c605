/*
 * Holds one sheet's zoom percentage, which defaults to 100, and a TopLeft string; Clone copies
 * both values into a new instance.
 */
using Newtonsoft.Json;

namespace Fennedor.Reactiv
{
    public class SheetState
    {
        public int Zoom { get; set; } = 100;


        public string TopLeft { get; set; }


        public SheetState Clone()
        {
            return new SheetState { Zoom = Zoom, TopLeft = TopLeft };
        }
    }
}
