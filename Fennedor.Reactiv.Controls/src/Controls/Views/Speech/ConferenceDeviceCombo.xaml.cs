/*
 * Shows a device-selection combo whose view model, set through a dependency property, is mirrored
 * into DataContext for the control's whole life. On each ReactiveUI activation it hides the main
 * grid, lets the view model set up its delete button, shows a localized camera prompt while no
 * video device is selected, and queues a fade-in. Those subscriptions end with the activation; the
 * rest end when Dispose runs.
 */
using ReactiveUI;
using Splat;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls.Views.Speech;
/// <summary>
/// Interaction logic for ConferenceDeviceComboSPEECHView.xaml
/// </summary>
public partial class ConferenceDeviceComboSPEECHView : UserControl, IViewFor<ConferenceDeviceCombo>, IDisposable
{
    bool disposed;
    ~ConferenceDeviceComboSPEECHView() => Dispose(false);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                // Ends the DataContext binding and the activation hook; the disposed flag keeps a
                // second call from touching the field once it is null.
                disposables.Dispose();
                disposables = null;
            }
            disposed = true;
        }
    }
    private CompositeDisposable disposables = new CompositeDisposable();
    public ConferenceDeviceComboSPEECHView()
    {
        InitializeComponent();

        this.WhenAnyValue(x => x.ViewModel)
            .BindTo(this, x => x.DataContext)
            .DisposeWith(disposables);

        this.WhenActivated(d =>
        {
            UIAnimationHelper.ReleaseOpacityAnimator(mainGrid);
            mainGrid.Opacity = 0;

            ViewModel.SetDeleteButton();

            // WhenAnyValue emits the current value first, so a view model activated without a
            // device shows the prompt at once; a non-null value leaves the text alone.
            this.ViewModel.WhenAnyValue(x => x.SelectedVideoDevice)
            .Subscribe(x =>
              {
                  if (x == null)
                      VideoComboBox.Text = LocalizationProviderHelper.GetLocalizedValue<String>("SelectCamera");
              }).DisposeWith(d);

            // ContextIdle runs after pending layout and render work, so the fade starts only once
            // the grid has been laid out.
            _ = Dispatcher.BeginInvoke(new Action(() =>
              {
                  UIAnimationHelper.OpacityToAnimator(mainGrid, opacity: 1, durationMs: UIAnimationHelper.SETTINGS_FADE_TIME);

              }), DispatcherPriority.ContextIdle, null);

            Disposable.Create(() =>
            {
            }).DisposeWith(d);

        }).DisposeWith(disposables);
    }
    #region IViewFor implementation
    /// <summary>
    /// ViewModel represented by this view
    /// </summary>
    public ConferenceDeviceCombo ViewModel
    {
        get => (ConferenceDeviceCombo)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(ConferenceDeviceCombo), typeof(ConferenceDeviceComboSPEECHView));

    /// <summary>
    /// A value of any other type becomes null instead of throwing.
    /// </summary>
    object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as ConferenceDeviceCombo; }
    #endregion
}
