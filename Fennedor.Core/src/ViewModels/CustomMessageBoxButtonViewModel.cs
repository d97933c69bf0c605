/*
 * Holds one button of a custom message box: its caption and the result it stands for. Both
 * properties notify bindings when they change.
 */
using ReactiveUI;
using System.Runtime.CompilerServices;
using Fennedor.Services;

namespace Fennedor.ViewModels
{
    public class CustomMessageBoxButtonViewModel : ReactiveObject
    {
        string text = string.Empty;
        /// <summary>
        /// Until the constructor assigns one, the button stands for no result.
        /// </summary>
        CustomMessageBoxResult result = CustomMessageBoxResult.None;

        public CustomMessageBoxButtonViewModel(string text, CustomMessageBoxResult result)
        {
            Text = text;
            Result = result;
        }

        public string Text
        {
            get { return text; }
            set { this.RaiseAndSetIfChanged(ref text, value); }
        }

        public CustomMessageBoxResult Result
        {
            get { return result; }
            set { this.RaiseAndSetIfChanged(ref result, value); }
        }
    }
}
