/*
 * Code-behind for a help settings panel. It binds its ReactiveUI view model to DataContext, sizes
 * its Viewbox from the shared PlayerSettings scale factor, and fades the main grid in on each
 * activation. Hyperlink targets are handed to the operating system instead of being navigated
 * inside the app.
 */
using Splat;
using System.Reactive.Disposables;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;
using Process = System.Diagnostics.Process;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;
using ReactiveUI;
using System;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for HelpSettingsView.xaml
    /// </summary>
    public partial class HelpSettingsView : UserControl, IViewFor<HelpSettingsViewModel>
    {
        /// <summary>
        /// Holds the DataContext binding and the WhenActivated registration that the constructor
        /// creates.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        public static readonly System.Windows.DependencyProperty ViewModelProperty =
            System.Windows.DependencyProperty.Register(nameof(ViewModel), typeof(HelpSettingsViewModel), typeof(HelpSettingsView));

        public HelpSettingsView()
        {
            InitializeComponent();

            // Copies every ViewModel change, including null, into DataContext so the XAML bindings
            // resolve against the current view model.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            // The width range scales with the UI scale factor; a factor of 1.5 gives 600 to 900.
            Viewbox.MinWidth = 400 * playerSettings.UIScaleFactor;
            Viewbox.MaxWidth = 600 * playerSettings.UIScaleFactor;

            this.WhenActivated((CompositeDisposable d) => {
                // Release animator and animate using hardware rendering (according to WPF documentation)
                UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
                // Opacity is reset to zero on every activation. The fade to 1 is queued at
                // ContextIdle so it starts after pending layout and render work.
                mainGrid.Opacity = 0;
                Dispatcher.BeginInvoke(new Action(() => { 
                    UIAnimationHelper.OpacityToAnimator(mainGrid, 1, UIAnimationHelper.SETTINGS_FADE_TIME); 
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                Disposable.Create(() => { }).DisposeWith(d);
            })
            .DisposeWith(disposables);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Passes the link's absolute URI to the process launcher and marks the routed event
            // handled so it is not processed further.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        public HelpSettingsViewModel ViewModel
        {
            get => (HelpSettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // This is a direct cast, so a non-null value of another type throws
            // InvalidCastException.
            set => ViewModel = (HelpSettingsViewModel)value;
        }
    }
}
