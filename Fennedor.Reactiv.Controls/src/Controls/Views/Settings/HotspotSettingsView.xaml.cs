/*
 * A WPF settings panel for a HotspotSettingsViewModel that copies its view model into DataContext
 * and fades its main grid in each time it becomes active. The constructor first binds WhenAnyValue
 * on ViewModel to DataContext, so XAML bindings follow whichever view model is assigned, including
 * null. It then registers an activation block that drops the grid to zero opacity and queues the
 * fade at ContextIdle priority, which runs after pending layout, render and input work. Both
 * subscriptions live in one CompositeDisposable that Dispose releases.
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
    /// Interaction logic for HotspotSettingsView.xaml
    /// </summary>
    public partial class HotspotSettingsView : UserControl, IViewFor<HotspotSettingsViewModel>, IActivatableView, IDisposable
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(HotspotSettingsViewModel), typeof(HotspotSettingsView), new PropertyMetadata(null));

        public HotspotSettingsViewModel ViewModel
        {
            get => (HotspotSettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // A direct cast, so assigning an object of any other type throws InvalidCastException.
            set => ViewModel = (HotspotSettingsViewModel)value;
        }

        public HotspotSettingsView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                // The grid is set to 0 after the helper releases its animator, so every activation
                // starts the fade from transparent.
                mainGrid.Opacity = 0;
                base.Dispatcher.BeginInvoke(new Action(() => { UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME, null); }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            })
            .DisposeWith(disposables);
        }


        /// <summary>
        /// Holds the DataContext binding and the activation subscription; disposing it ends both,
        /// and further Dispose calls do nothing.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();
        public void Dispose()
        {
            disposables.Dispose();
        }
    }
}
