/*
 * Defines an empty MediaItemViewModel subclass with only a parameterless constructor.
 */
namespace Fennedor.Reactiv.ViewModels
{
    public class CalendarViewModel : MediaItemViewModel
    {
        public CalendarViewModel()
        {
        }
    }
}
