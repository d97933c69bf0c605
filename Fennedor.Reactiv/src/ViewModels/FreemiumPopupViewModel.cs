/*
 * Backs a purchase prompt shown in a dialog host session. OK tries to open the purchase page in
 * the browser through LicensingService and then closes the session with the Cancel result; Cancel
 * closes it with No. Both commands are created in the constructor and released by Dispose.
 */
using System;
using System.Drawing;
using System.Reactive;
using System.Reactive.Disposables;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Splat;
using Fennedor.Helpers;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    public class FreemiumPopupViewModel : ReactiveObject<StandardMessageBoxResult>, IDialogHostSessionRequired, IActivatableViewModel, IDisposable
    {
        public IDialogHostSession Session { get; set; }
        public ViewModelActivator Activator { get; set; }

        private string _PopupText;
        public string PopupText {
            get => _PopupText;
            set => this.RaiseAndSetIfChanged(ref _PopupText, value);
        }
        public Brush ImageForegroundColor { get; set; } = Brushes.Blue;
        public PackIconKind ImageIcon { get; set; } = PackIconKind.CartOutline;
        public PackIconKind ButtonOKPackIcon { get; set; } = PackIconKind.Cart;
        public PackIconKind ButtonCancelPackIcon { get; set; } = PackIconKind.CloseThick;
        public ReactiveCommand<Unit, Unit> OkButtonCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> CancelButtonCommand { get; private set; }
        CompositeDisposable disposables = new CompositeDisposable();


        public FreemiumPopupViewModel()
        {
            this.Activator = new ViewModelActivator();
            OkButtonCommand = ReactiveCommand.Create(() =>
            {
                // If no LicensingService is registered, the call is skipped. Any exception from it
                // is swallowed, so the dialog still closes.
                var licService = Locator.Current.GetService<LicensingService>();
                try
                {
                    licService?.BuyNow_SendToBrowser();
                }
                catch { }
                HandleClose(StandardMessageBoxResult.Cancel);
            })
            .DisposeWith(disposables);
            CancelButtonCommand = ReactiveCommand.Create(() =>
            {
                HandleClose(StandardMessageBoxResult.No);
            })
            .DisposeWith(disposables);
        }

        /// <summary>
        /// Session must be assigned by the host before either command runs, because it is used here
        /// without a null check.
        /// </summary>
        void HandleClose(StandardMessageBoxResult result)
        {
            Session.Close(result);
        }

        /// <summary>
        /// Disposes both button commands held in disposables.
        /// </summary>
        public void Dispose() => disposables.Dispose();
    }
}
