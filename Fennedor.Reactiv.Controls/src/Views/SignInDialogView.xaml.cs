/*
 * Code-behind for the sign-in dialog. As the user types, it copies the user name text and an
 * encrypted form of the password into the SignInDialogViewModel. It outlines the entry area in red
 * while the view model flags either field invalid. On each activation it resets both validity
 * flags. When the machine is domain-joined but not connected, it shows a busy state while
 * ADServices rechecks the domain. Deactivation calls Dispose, which here only records that it ran.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fennedor.Core;
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Splat;
using Fennedor.Reactiv.Services.UserManagement;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for SignInDialogView.xaml
    /// </summary>
    public partial class SignInDialogView : UserControl, IViewFor<SignInDialogViewModel>, IDisposable
    {
        private readonly Fennedor.Helpers.Crypto CryptoLib;

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(SignInDialogViewModel), typeof(SignInDialogView));
        public SignInDialogViewModel ViewModel
        {
            get => GetValue(ViewModelProperty) as SignInDialogViewModel;
            set => SetValue(ViewModelProperty, value);
        }
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as SignInDialogViewModel;
        }
        readonly CompositeDisposable disposables = new CompositeDisposable();

        #region Construction

        public SignInDialogView()
        {
            InitializeComponent();
            // Crypto comes from the Splat service locator, so it must be registered before this
            // view is built. Otherwise CryptoLib is null and the first password change throws.
            CryptoLib = Locator.Current.GetService<Crypto>();
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // The XAML border brush and thickness are captured once, before any activation, so the
            // valid state can restore exactly those values after a red highlight.
            var currentBrush = UserEntryBorder.BorderBrush;
            var currentThickness = UserEntryBorder.BorderThickness;
            this.WhenActivated(async waDisposables =>
            {
                // Resetting both flags on every activation lets a reopened dialog start without
                // the red border. The block expects ViewModel to be set by the time the view
                // activates.
                ViewModel.ValidUserNameEntry = true;
                ViewModel.ValidPassCodeEntry = true;

                if (ADServices.Instance.IsDomainJoined
                    && !ADServices.Instance.IsDomainConnected)
                {
                    ViewModel.ShowBusy = true;
                    await Task.Delay(0); // show progress
                    // The rest of this activation, including the validity subscription, runs only
                    // after the awaited domain check finishes.
                    await ADServices.Instance.CheckDomainConnection();
                    ViewModel.ShowBusy = false;
                }
                

                // The two-property WhenAnyValue yields a tuple whose Item1 is ValidPassCodeEntry
                // and Item2 is ValidUserNameEntry. For example, (true, false) gives a red border
                // of thickness 4, and (true, true) restores the captured values.
                ViewModel
                    .WhenAnyValue(x => x.ValidPassCodeEntry, y => y.ValidUserNameEntry)
                    .Subscribe(isValid =>
                    {
                        if (!isValid.Item1
                            || !isValid.Item2)
                        {
                            UserEntryBorder.BorderBrush = Brushes.Red;
                            UserEntryBorder.BorderThickness = new Thickness(4, 4, 4, 4);
                        }
                        else
                        {
                            UserEntryBorder.BorderBrush = currentBrush;
                            UserEntryBorder.BorderThickness = currentThickness;
                        }
                    });

                Disposable
                    .Create(() =>
                    {
                        Dispose();
                    })
                    .DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }

        #endregion

        #region Event Handlers
        private void Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Only encrypted text reaches the view model; each change re-encrypts the whole
            // current password.
            ViewModel.Password = CryptoLib.Encrypt(Password.Password);
        }

        private void userName_TextChanged(object sender, TextChangedEventArgs e)
        {
            ViewModel.UserName = userName.Text;
        }
        #endregion

        #region Dispose

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
