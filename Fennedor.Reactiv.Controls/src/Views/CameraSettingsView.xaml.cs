using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;
using MaterialDesignThemes.Wpf;

using Splat;
using Fennedor.Reactiv.Controls;
using System.Reactive.Disposables;

namespace Fennedor.Reactiv.Views
{
    public partial class CameraSettingsView : UserControl, IViewFor<CameraSettingsViewModel>, IDisposable
    {
        /// <summary>
        /// Makes Dispose idempotent, so repeated calls do nothing.
        /// </summary>
        private bool disposed = false;

        private CompositeDisposable disposables = new CompositeDisposable();

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(CameraSettingsViewModel), typeof(CameraSettingsView));
        public CameraSettingsView()
        {
            this.InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(this.disposables);

            // Release existing opacity animator to avoid conflicting animations
            this.WhenActivated(d =>
            {
              UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);

              this.mainGrid.Opacity = 0;

              this.Dispatcher.BeginInvoke(new Action(() =>
              {
                UIAnimationHelper.OpacityToAnimator(this.mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
              }), System.Windows.Threading.DispatcherPriority.ContextIdle);

              Disposable.Create(() =>
              {
              })
              .DisposeWith(d);
            })
            .DisposeWith(this.disposables);
        }

        public CameraSettingsViewModel ViewModel
        {
            get { return (CameraSettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
        object IViewFor.ViewModel
        {
            get { return this.ViewModel; }
            // Unlike the direct casts in the other settings views, a value of another type sets
            // ViewModel to null instead of throwing.
            set { this.ViewModel = value as CameraSettingsViewModel; }
        }

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            Dispose(true);

            // After an explicit Dispose, the finalizer no longer runs.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (this.disposables != null && !this.disposables.IsDisposed)
                    {
                        // Ends the DataContext binding and the activation subscription. Rx
                        // disposes anything added to the composite after this at once.
                        this.disposables.Dispose();
                    }
                }

                // Note disposing has been done.
                this.disposed = true;
            }
        }

        /// <summary>
        /// Dispose(false) touches no managed state, so here it only sets the flag. The
        /// subscriptions are released only through an explicit Dispose.
        /// </summary>
        ~CameraSettingsView()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
    }
}
