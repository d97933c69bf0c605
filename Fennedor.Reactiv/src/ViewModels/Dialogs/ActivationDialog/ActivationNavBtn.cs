using System;
using Fennedor.Controls;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    /// <summary>
    /// Content of one activation wizard navigation button: a text, or else an icon
    /// (ActivationBtnConverter shows the text when it is set, the icon otherwise).
    /// </summary>
    public class ActivationNavBtn : IDisposable
    {
        public ActivationNavBtn(ReactivIconKind icon)
        {
            Icon = icon;
        }

        public ActivationNavBtn(string btnText)
        {
            BtnText = btnText;
        }

        public ReactivIconKind Icon { get; }

        public string BtnText { get; }

        /// <summary>
        /// Holds nothing to release; the wizard disposes its buttons with its pages.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
