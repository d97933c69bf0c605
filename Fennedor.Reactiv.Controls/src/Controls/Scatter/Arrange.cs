/*
 * Declares an empty class with only a parameterless constructor and no state.
 */
namespace Fennedor.Reactiv.Controls.Scatter
{
    public class Arrange
    {
       
       public Arrange()
       {

       }
    }
}
