/*
 * Hosts the HuddleID dialog for HuddleIDViewModel. It mirrors ViewModel into DataContext. While
 * active, it watches the view model's CloseDialog flag and closes the session when that flag
 * becomes true. Deactivation ends the watch and calls Dispose.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs;

namespace Fennedor.Reactiv.Views
{
    public partial class HuddleIDDialogView : UserControl, IViewFor<HuddleIDViewModel>, IDisposable
    {
        /// <summary>
        /// Backing dependency property; the getter yields null when the stored value is not a
        /// HuddleIDViewModel.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(HuddleIDViewModel), typeof(HuddleIDDialogView));

        public HuddleIDViewModel ViewModel
        {
            get { return GetValue(ViewModelProperty) as HuddleIDViewModel; }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = value as HuddleIDViewModel; }
        }

        #region IDisposable Support

        private bool disposedValue = false;
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public HuddleIDDialogView()
        {
            InitializeComponent();

            // DataContext tracks ViewModel on every assignment so XAML bindings follow it.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

            this.WhenActivated(waDisposables =>
            {
                // ViewModel is used without a null check, so it must be set before activation.
                // WhenAnyValue emits the current value first, so a flag that is already true
                // closes the session at once.
                ViewModel.WhenAnyValue(x => x.CloseDialog)
                    .Subscribe(x =>
                    {
                        if (x)
                        {
                            ViewModel.Session.Close();
                        }
                    })
                    .DisposeWith(waDisposables);

                // Runs on deactivation, after which the CloseDialog subscription is also released
                // through waDisposables.
                Disposable.Create(() =>
                {
                    Dispose();
                })
                .DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the first call sets the flag; repeated calls have no further effect.
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
