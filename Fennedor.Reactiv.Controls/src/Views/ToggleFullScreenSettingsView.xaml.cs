/*
 * Code-behind for a ReactiveUI view that copies its ViewModel dependency property into
 * DataContext, so the XAML bindings follow whichever view model is assigned. On each activation it
 * fades the main panel in from transparent. Both subscriptions are held in one composite
 * disposable field.
 */
using Fennedor.Reactiv.ViewModels;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Controls;
using Observable = System.Reactive.Linq.Observable;
using ReactiveUI;
using System.Windows;
using System.Windows.Threading;
using Fennedor.Reactiv.Controls;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for ToggleFullScreenSettingsView.xaml
    /// </summary>
    public partial class ToggleFullScreenSettingsView : UserControl, IViewFor<ToggleFullScreenSettingsViewModel>
    {
        public ToggleFullScreenSettingsView()
        {
            this.InitializeComponent();
            // The field initializer for disposables runs before this constructor body, so the
            // collection already exists here.
            this.WhenAnyValue(x => x.ViewModel)
            .BindTo(this, x => x.DataContext)
            .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
                mainStackPanel.Opacity = 0;
                // ContextIdle priority runs after pending layout and render work, so the fade
                // starts once the panel is laid out at zero opacity.
                this.Dispatcher.BeginInvoke(() =>
                {
                    UIAnimationHelper.OpacityToAnimator(mainStackPanel, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                }, DispatcherPriority.ContextIdle);
               
                Disposable.Create(() => {}).DisposeWith(d);
            }).DisposeWith(disposables);
        }

        private CompositeDisposable disposables = new CompositeDisposable();

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(ToggleFullScreenSettingsViewModel), typeof(ToggleFullScreenSettingsView));

        public ToggleFullScreenSettingsViewModel ViewModel
        {
            get { return (ToggleFullScreenSettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // A null value passes through, but a non-null object of another type throws
            // InvalidCastException.
            set { ViewModel = (ToggleFullScreenSettingsViewModel)value; }
        }
    }
}
