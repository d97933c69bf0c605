/*
 * Shows an OnScreenKeyboardSettingsViewModel in a view whose DataContext follows its ViewModel.
 * Each time the view becomes active, it fades mainStackPanel in. Both the DataContext binding and
 * the activation subscription are added to the disposables field.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels.Settings;


namespace Fennedor.Reactiv.Controls.Views.Settings
{
    /// <summary>
    /// Interaction logic for OnScreenKeyboardSettingsView.xaml
    /// </summary>
    public partial class OnScreenKeyboardSettingsView : UserControl, IViewFor<OnScreenKeyboardSettingsViewModel>, IActivatableView, IDisposable
    {
        // Using a DependencyProperty as the backing store for ViewModel.
        // This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel",
                                        typeof(OnScreenKeyboardSettingsViewModel),
                                        typeof(OnScreenKeyboardSettingsView),
                                        new PropertyMetadata(null));
        public OnScreenKeyboardSettingsViewModel ViewModel
        {
            get
            {
                return (OnScreenKeyboardSettingsViewModel)GetValue(ViewModelProperty);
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
                return (OnScreenKeyboardSettingsViewModel)ViewModel;
            }
            set
            {
                // The direct cast throws InvalidCastException when given a value of any other
                // type, rather than yielding null.
                ViewModel = (OnScreenKeyboardSettingsViewModel)value;
            }
        }

        private CompositeDisposable disposables = new CompositeDisposable();

        public OnScreenKeyboardSettingsView()
        {
            this.InitializeComponent();

            // WhenAnyValue emits the current ViewModel at once and then every change, so
            // DataContext always matches it.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

            // Each activation first makes mainStackPanel transparent. It then queues the fade to
            // full opacity at ContextIdle priority, so the fade starts after the dispatcher has
            // finished pending layout and render work.
            this.WhenActivated(d =>
            {
                // Fade in
                UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
                mainStackPanel.Opacity = 0d;
                this.Dispatcher.BeginInvoke(new Action(() => { UIAnimationHelper.OpacityToAnimator(mainStackPanel, 1d, UIAnimationHelper.SETTINGS_FADE_TIME); }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            }).DisposeWith(disposables);
        }

        public void Dispose()
        {
        }
    }
}
