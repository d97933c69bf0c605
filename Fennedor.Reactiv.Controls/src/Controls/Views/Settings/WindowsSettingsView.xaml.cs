/*
 * A WPF settings panel for a WindowsSettingsViewModel that copies its view model into DataContext
 * and fades its main grid in each time it is activated. The constructor binds WhenAnyValue on
 * ViewModel to DataContext so XAML bindings follow view model changes, then registers an
 * activation block that resets the grid to transparent and queues a fade to full opacity at
 * ContextIdle priority, after pending layout and rendering. Both subscriptions sit in one
 * CompositeDisposable that Dispose releases.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels.Settings.HuddleSettings;

namespace Fennedor.Reactiv.Controls.Views.Settings
{
    /// <summary>
    /// Interaction logic for WindowsSettingsView.xaml
    /// </summary>
    public partial class WindowsSettingsView : UserControl, IViewFor<WindowsSettingsViewModel>, IActivatableView, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(WindowsSettingsViewModel), typeof(WindowsSettingsView), new PropertyMetadata(null));

        public WindowsSettingsViewModel ViewModel
        {
            get => (WindowsSettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // A direct cast, so a value of the wrong type throws InvalidCastException.
            set => ViewModel = (WindowsSettingsViewModel)value;
        }

        public WindowsSettingsView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                // The reset comes after the animator is released, so each activation fades in from
                // zero opacity.
                mainGrid.Opacity = 0;
                base.Dispatcher.BeginInvoke(new Action(() => { UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME, null); }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            })
            .DisposeWith(disposables);
        }


        /// <summary>
        /// Owns the DataContext binding and the activation subscription; once disposed, further
        /// Dispose calls have no effect.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();
        public void Dispose()
        {
            disposables.Dispose();
        }
    }
}
