/*
 * Declares an empty internal speech view model class with no members.
 */
namespace Fennedor.Reactiv.ViewModels
{
	internal class SpeechViewModel
	{
	}
}
