/*
 * Shows the device picker for a speech. When the view is activated, it reads the device collection
 * from the current library view model and preselects that collection's first device in the view
 * model. It also keeps two buttons in step with live state. The add button shows only while the
 * collection is empty. The connect button shows while any of the three running flags on the
 * resolved screen-mirror service is true. Subscriptions made on activation end with the activation
 * scope, while the ViewModel-to-DataContext binding lasts for the control's lifetime.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels.Speech;
using System;
using Fennedor.Reactiv.Services;
using Splat;

namespace Fennedor.Reactiv.Controls.Views.Speech
{
    /// <summary>
    /// Interaction logic for SpeechDeviceSelectView.xaml
    /// </summary>
    public partial class SpeechDeviceSelectView : UserControl, IViewFor<SpeechDeviceSelectViewModel>
    {
        /// <summary>
        /// Holds the DataContext binding made in the constructor, which is not tied to activation.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public SpeechDeviceSelectViewModel ViewModel
        {
            get => GetValue(ViewModelProperty) as SpeechDeviceSelectViewModel;
            set => SetValue(ViewModelProperty, value);
        }

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(SpeechDeviceSelectViewModel), typeof(SpeechDeviceSelectView));

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as SpeechDeviceSelectViewModel;
        }

        public SpeechDeviceSelectView()
        {
            InitializeComponent();

            // Mirrors ViewModel into DataContext so XAML bindings follow whichever view model is
            // assigned, including null.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                var vm = ViewModel;

                // If there is no current library view model or device tab, devices is null and all
                // the setup below is skipped, leaving both buttons at their XAML defaults.
                var devices = AppInfo.Instance.CurrentLibraryVM?.DeviceTab?.DeviceCollection;

                if (vm != null && devices != null)
                {
                    // WhenAnyValue emits the current count first, so the add button is right at
                    // once: 0 devices shows it, 2 hide it.
                    devices.WhenAnyValue(x => x.Count).Subscribe(count =>
                    {
                        if (count > 0)
                            AddNewBtn.Visibility = Visibility.Collapsed;
                        else
                            AddNewBtn.Visibility = Visibility.Visible;
                    }).DisposeWith(d);

                    // FirstOrDefault gives null on an empty collection, which clears the
                    // selection.
                    vm.SelectedDevice = devices.FirstOrDefault();

                    var screenMirrorService = Locator.Current.GetService<IScreenMirrorService>();

                    if (screenMirrorService != null)
                    {
                        // Item1 to Item3 follow the three flags in the order listed, and ObserveOn
                        // makes sure the button is only touched on the UI thread.
                        screenMirrorService.WhenAnyValue(x => x.AirPlayServerRunning, x => x.ChromecastServerRunning, x => x.MiracastServerRunning).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
                        {
                            if (x.Item1 == true || x.Item2 == true || x.Item3 == true)
                                ConnectBtn.Visibility = Visibility.Visible;
                            else
                                ConnectBtn.Visibility = Visibility.Collapsed;
                        }).DisposeWith(d);
                    }
                }

                Disposable.Create(() =>
                {

                }).DisposeWith(d);
            });

        }

        private void DecviceItemsPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }


        private void ItemBox_Loaded(object sender, RoutedEventArgs e)
        {
            var sp = sender as Viewbox;

            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            // Scales a base height of 110 by the UI scale factor, read each time an item loads, so
            // a factor of 1.5 gives 165.
            sp.Height = 110 * playerSettings.UIScaleFactor;   
        }

    }
}
