/*
 * Shows an OSDMenuViewModel in a view whose DataContext follows its ViewModel. It sizes its
 * Viewbox from the UIScaleFactor of the PlayerSettings service and fades mainGrid in each time the
 * view becomes active. The DataContext binding and the activation subscription are both held in
 * the disposables field, which Dispose disposes; there is no finalizer.
 */
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Settings;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;



namespace Fennedor.Reactiv.Controls.Views.Settings
{
    /// <summary>
    /// Interaction logic for OSDMenuView.xaml
    /// </summary>
    public partial class OSDMenuView : UserControl, IViewFor<OSDMenuViewModel>, IActivatableView, IDisposable
    {
        // Using a DependencyProperty as the backing store for ViewModel.
        // This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel",
                                        typeof(OSDMenuViewModel),
                                        typeof(OSDMenuView),
                                        new PropertyMetadata(null));
        public OSDMenuViewModel ViewModel
        {
            get
            {
                return (OSDMenuViewModel)GetValue(ViewModelProperty);
            }
            set
            {
                SetValue(ViewModelProperty, value);
            }
        }

        object IViewFor.ViewModel
        {
            get
            {
                return (OSDMenuViewModel)ViewModel;
            }
            set
            {
                // The direct cast throws InvalidCastException for a value of any other type, where
                // the as cast in the sibling views would give null.
                ViewModel = (OSDMenuViewModel)value;
            }
        }

        private CompositeDisposable disposables = new CompositeDisposable();

        public OSDMenuView()
        {
            this.InitializeComponent();

            // DataContext receives the current ViewModel at once and every later change.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
            var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
            // The scale factor is read once in the constructor; with a factor of 1.5 the Viewbox
            // width range is 550.5 to 1000.5.
            Viewbox.MinWidth = 367 * playerSettings.UIScaleFactor;
            Viewbox.MaxWidth = 667 * playerSettings.UIScaleFactor;

            // Each activation resets mainGrid to transparent and queues the fade to full opacity
            // at ContextIdle priority, so the fade begins after pending layout and render work.
            this.WhenActivated(d =>
            {
                // Fade in
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                mainGrid.Opacity = 0d;
                this.Dispatcher.BeginInvoke(new Action(() => { UIAnimationHelper.OpacityToAnimator(mainGrid, 1d, UIAnimationHelper.SETTINGS_FADE_TIME); }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            }).DisposeWith(disposables);
        }

        public void Dispose()
        {
            // Disposing a CompositeDisposable a second time has no further effect.
            disposables.Dispose();
        }

    }
}
