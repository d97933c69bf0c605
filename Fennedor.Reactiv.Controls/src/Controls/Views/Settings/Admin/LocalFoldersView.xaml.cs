/*
 * Hosts LocalFoldersViewModel in a WPF user control. A view model set through ViewModel or
 * IViewFor is pushed into DataContext for the XAML bindings. The viewbox width is scaled by the
 * player's UI scale factor, and every activation fades the main panel in again. The constructor's
 * subscriptions share one CompositeDisposable, which Dispose releases.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels.Settings.Admin;
using Fennedor.Reactiv.Models.FileIO;
using Splat;

namespace Fennedor.Reactiv.Controls.Views.Settings.Admin
{
    /// <summary>
    /// Interaction logic for LocalFoldersView.xaml: the workspace root folder and the local,
    /// online and custom folders of LocalFoldersViewModel, with add, reset and save.
    /// </summary>
    public partial class LocalFoldersView : UserControl, IViewFor<LocalFoldersViewModel>, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty =
           DependencyProperty.Register(nameof(ViewModel), typeof(LocalFoldersViewModel), typeof(LocalFoldersView));
        public LocalFoldersViewModel ViewModel
        {
            get { return GetValue(ViewModelProperty) as LocalFoldersViewModel; }
            set { SetValue(ViewModelProperty, value); }
        }
        /// <summary>
        /// The as-cast means a view model of another type sets ViewModel to null instead of
        /// throwing.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as LocalFoldersViewModel; }

        private bool disposedValue;
        /// <summary>
        /// Holds the DataContext binding and the activation subscription, so one Dispose releases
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

        public LocalFoldersView()
        {
            InitializeComponent();
            // Null is passed on too, so clearing ViewModel also clears DataContext.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            PlayerSettings playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
            // With a UIScaleFactor of 1.5 the viewbox may take 585 to 1170 units. PlayerSettings
            // must be registered with the Splat locator, or this line throws.
            Viewbox.MinWidth = 390 * playerSettings.UIScaleFactor;
            Viewbox.MaxWidth = 780 * playerSettings.UIScaleFactor;

            this.WhenActivated(waDisposables =>
            {
                // Each activation restarts the fade from 0: any opacity animator on the panel is
                // released first, and then the panel is hidden.
                UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
                this.mainStackPanel.Opacity = 0;
                // ContextIdle queues the fade behind pending layout and render work, so the panel
                // is first drawn at opacity 0 and then faded to 1.
                this.Dispatcher.BeginInvoke((Action)(() => {
                    UIAnimationHelper.OpacityToAnimator(this.mainStackPanel, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }).DisposeWith(disposables);
        }

        /// <summary>
        /// The button's DataContext is the folder item of its row. It must be a BaseFSModel, and
        /// ViewModel must be set, or this throws.
        /// </summary>
        private void DeleteFolder_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.DeleteCustomDirectory((BaseFSModel)((FrameworkElement)sender).DataContext);
        }
    }
}
