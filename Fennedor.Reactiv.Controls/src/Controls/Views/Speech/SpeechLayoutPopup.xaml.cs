/*
 * Displays a SpeechLayoutPopupViewModel inside the shared popup layer and pulls the popup back
 * inside the window when it would spill past the right edge. On activation it watches the
 * CustomPopupLayerService's ShowPopup flag. Each time the flag becomes true it waits 250 ms,
 * confirms this popup type is still current, and reduces PopupXPosOffset by the overflow. The
 * watch ends when the view deactivates.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Speech;

namespace Fennedor.Reactiv.Controls.Views.Speech
{
    /// <summary>
    /// Interaction logic for SpeechLayoutPopup.xaml
    /// </summary>
    public partial class SpeechLayoutPopup : UserControl, IViewFor<SpeechLayoutPopupViewModel>
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public SpeechLayoutPopup()
        {
            InitializeComponent();

            // Bind ViewModel to the view's DataContext
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);
            this.WhenActivated(d =>
            {
                // The service is looked up on each activation, so the view uses whatever instance
                // the locator holds at that time.
                var customPopupService = Locator.Current.GetService<CustomPopupLayerService>();

                // keep the popup inside the window when it opens
                customPopupService.WhenAnyValue(x => x.ShowPopup)
                    .Subscribe(async x =>
                    {
                        if (x)
                        {
                            // The check below runs only after this wait, so it measures the popup
                            // as laid out after opening.
                            await Task.Delay(250);

                            // Checked after the wait because another popup may have become current
                            // in the meantime.
                            if (customPopupService.CurrentPopup is SpeechLayoutPopupViewModel)
                            {
                                var appWindow = Window.GetWindow(this);
                                if (appWindow != null)
                                {
                                    // Measured in window coordinates so it can be compared with
                                    // the window's ActualWidth.
                                    var bounds = this.BoundsRelativeTo(appWindow);
                                    if (bounds.Right > appWindow.ActualWidth)
                                    {
                                        // Only the right edge is corrected: if Right is 1100 and
                                        // the window is 1024 wide, delta is 76 and the offset
                                        // moves 76 to the left.
                                        var delta = bounds.Right - appWindow.ActualWidth;
                                        customPopupService.PopupXPosOffset -= delta;
                                    }
                                }
                            }
                        }
                    }).DisposeWith(d);

                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            });
        }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(SpeechLayoutPopupViewModel), typeof(SpeechLayoutPopup));

        public SpeechLayoutPopupViewModel ViewModel
        {
            get => GetValue(ViewModelProperty) as SpeechLayoutPopupViewModel;
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as SpeechLayoutPopupViewModel;
        }
    }
}
