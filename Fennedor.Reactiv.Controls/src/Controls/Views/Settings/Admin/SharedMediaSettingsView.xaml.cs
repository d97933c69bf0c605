/*
 * Hosts the WPF view for a SharedMediaSettingsViewModel, binding the assigned ViewModel to
 * DataContext and fading mainStackPanel in whenever the view is activated. Deactivation disposes
 * the view and releases every subscription in its CompositeDisposable. DeleteFolder_Click passes
 * the file-system model behind the clicked element to the view model's DeleteCustomDirectory.
 */
using ReactiveUI;
using Splat;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Models.FileIO;
using WpfKb.Controls;

namespace Fennedor.Reactiv.Controls.Views.Settings.Admin
{
    /// <summary>
    /// Interaction logic for SharedMediaSettingsView.xaml
    /// </summary>
    public partial class SharedMediaSettingsView : UserControl, IViewFor<SharedMediaSettingsViewModel>, IDisposable
    {
        #region Dependency properties
        public static readonly DependencyProperty ViewModelProperty =
           DependencyProperty.Register(nameof(ViewModel), typeof(SharedMediaSettingsViewModel), typeof(SharedMediaSettingsView));
        public SharedMediaSettingsViewModel ViewModel
        {
            get { return GetValue(ViewModelProperty) as SharedMediaSettingsViewModel; }
            set { SetValue(ViewModelProperty, value); }
        }
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as SharedMediaSettingsViewModel; }
        #endregion // Dependency Properties

        // IDisposable
        #region IDisposable
        private bool disposedValue;
        /// <summary>
        /// Holds the DataContext binding and the WhenActivated registration, so disposing it stops
        /// both.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion // IDisposable

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public SharedMediaSettingsView() 
        {
            InitializeComponent();
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            PlayerSettings playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

            // The block runs on each activation, and anything added to waDisposables is disposed
            // at the matching deactivation.
            this.WhenActivated(waDisposables =>
            {
                // Animate in.
                UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
                // Starting from 0 means each reactivation replays the full fade.
                this.mainStackPanel.Opacity = 0;
                this.Dispatcher.BeginInvoke((Action)(() => {
                    UIAnimationHelper.OpacityToAnimator(this.mainStackPanel, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                Disposable.Create(() => this.Dispose())
                    .DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }
        #endregion // Constructor

        /// <summary>
        /// For an element inside a data template, DataContext is the bound item, so the sender's
        /// DataContext identifies which entry to delete.
        /// </summary>
        private void DeleteFolder_Click(object sender, RoutedEventArgs e)
        {
            // The hard cast throws InvalidCastException if that DataContext is not a BaseFSModel,
            // and a null ViewModel throws before the call is made.
            ViewModel.DeleteCustomDirectory((BaseFSModel)((FrameworkElement)sender).DataContext);
        }
    }
}
