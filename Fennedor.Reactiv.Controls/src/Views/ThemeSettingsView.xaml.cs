/*
 * Binds a theme-settings view model to DataContext and fades the main panel in each time the view
 * is activated. The view model lives in a dependency property, so both WPF bindings and ReactiveUI
 * observe it.
 */
#pragma warning disable
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using System.Reactive.Disposables;
using System;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Controls;
using System.Windows.Media.Animation;

namespace Fennedor.Reactiv.Views
{
    public partial class ThemeSettingsView : UserControl, IViewFor<ThemeSettingsViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(ThemeSettingsViewModel), typeof(ThemeSettingsView));

        private CompositeDisposable disposables = new CompositeDisposable();

        public ThemeSettingsView()
        {
            InitializeComponent();

            // Mirrors each ViewModel change into DataContext.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
                
            this.WhenActivated(d =>
                {
                    // Resets opacity to 0 after releasing the animator, so every activation starts
                    // hidden.
                    UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
                    mainStackPanel.Opacity = 0;
                    // ContextIdle defers the fade until queued layout work has run.
                    Dispatcher.BeginInvoke((Action)(() =>
                        {
                            UIAnimationHelper.OpacityToAnimator(mainStackPanel, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                        }),
                        System.Windows.Threading.DispatcherPriority.ContextIdle);
                    Disposable.Create(() =>
                    {

                    }).DisposeWith(d);

                }).DisposeWith(disposables);
        }


        public ThemeSettingsViewModel ViewModel
        {
            get { return (ThemeSettingsViewModel)this.GetValue(ViewModelProperty); }
            set { this.SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // The cast throws if an object of another type is assigned through the interface.
            set { ViewModel = (ThemeSettingsViewModel)value; }
        }
    }
}
