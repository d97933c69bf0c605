/*
 * Code-behind for a dialog control bound to a WirelessDeviceDialogViewModel, which is mirrored
 * into DataContext. When the view is deactivated, it records the position and size of its hosting
 * window in the PlayerSettings object resolved from Splat. A later reader of those settings can
 * then restore the window geometry.
 */
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services;
using Splat;
using WPFLocalizeExtension.Engine;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for WirelessDeviceDialogView.xaml
    /// </summary>
    public partial class WirelessDeviceDialogView : UserControl, IViewFor<WirelessDeviceDialogViewModel>, IDisposable
    {
        public WirelessDeviceDialogViewModel ViewModel
        {
            get => GetValue(ViewModelProperty) as WirelessDeviceDialogViewModel;
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as WirelessDeviceDialogViewModel;
        }

        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(WirelessDeviceDialogViewModel), typeof(WirelessDeviceDialogView));

        public WirelessDeviceDialogView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated((CompositeDisposable d) =>
            {
                Disposable.Create(() => 
                {
                    // The settings are looked up at deactivation time, not at construction. If no
                    // window hosts the control, nothing is saved.
                    var s = Locator.Current.GetService<PlayerSettings>();
                    var w = Window.GetWindow(this);

                    if (w != null)
                    {
                        s.ConnectWindowTopLeft = new Point(w.Left, w.Top);
                        // ActualWidth and ActualHeight record the rendered size, not the requested
                        // Width and Height.
                        s.ConnectWindowSize = new Size(w.ActualWidth, w.ActualHeight);
                    }
                }).DisposeWith(d);
            })
                .DisposeWith(disposables);
        }

        #region IDisposable Support
        private bool disposedValue; // To detect redundant calls

        /// <summary>
        /// Only sets disposedValue, so repeated calls do nothing further.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
