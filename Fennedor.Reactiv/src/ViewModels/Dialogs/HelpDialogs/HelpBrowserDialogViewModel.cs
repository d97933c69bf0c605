/*
 * Change-notifying state for a help browser dialog: an address, a busy flag and an offline flag,
 * each raising ReactiveUI property-changed notifications only when the new value differs from the
 * stored one.
 */
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels.Dialogs.HelpDialogs
{
    public class HelpBrowserDialogViewModel : ReactiveObject
    {
        #region Constructors

        /// <summary>
        /// Does no setup, so all three properties start as null or false until a caller or binding
        /// sets them.
        /// </summary>
        public HelpBrowserDialogViewModel()
        {
        }

        #endregion Constructors

        #region Properties

        private System.Uri _Address;

        public System.Uri Address
        {
            get => _Address;
            set => this.RaiseAndSetIfChanged(ref _Address, value);
        }

        private bool _IsBusy;

        public bool IsBusy
        {
            get => _IsBusy;
            set => this.RaiseAndSetIfChanged(ref _IsBusy, value);
        }

        private bool _IsOffline;

        public bool IsOffline
        {
            get => _IsOffline;
            set => this.RaiseAndSetIfChanged(ref _IsOffline, value);
        }

        #endregion Properties
    }
}
