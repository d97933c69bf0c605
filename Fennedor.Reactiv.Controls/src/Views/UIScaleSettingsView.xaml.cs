/*
 * Shows the UI scale settings. DataContext follows ViewModel. The Viewbox width is bounded by the
 * PlayerSettings scale factor. The main panel fades in on every activation, and text blocks too
 * wide at 16 px get a proportionally smaller font.
 */
using Microsoft.Web.WebView2.Core;
using ReactiveUI;
using Splat;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;
using WPFLocalizeExtension.Engine;

namespace Fennedor.Reactiv.Views
{
  /// <summary>
  /// Interaction logic for UIScaleSettingsView.xaml
  /// </summary>
  public partial class UIScaleSettingsView : UserControl, IViewFor<UIScaleSettingsViewModel>
  {
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(UIScaleSettingsViewModel), typeof(UIScaleSettingsView));

    private CompositeDisposable disposables = new CompositeDisposable();

    public UIScaleSettingsView()
    {
      InitializeComponent();
      this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
      var playerSettings = Locator.Current.GetService<PlayerSettings>();
      // The scale factor is read once, at construction. For example, a factor of 1.5 gives bounds
      // of 274*1.5 = 411 and 567*1.5 = 850.5.
      Viewbox.MinWidth = 274 * playerSettings.UIScaleFactor;
      Viewbox.MaxWidth = 567 * playerSettings.UIScaleFactor;

      this.WhenActivated(d =>
      {
        // Each activation restarts the fade from fully transparent. Posting the fade-in at
        // ContextIdle priority defers it until the dispatcher has finished higher-priority work
        // queued for this activation.
        UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
        mainStackPanel.Opacity = 0.0;
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
          UIAnimationHelper.OpacityToAnimator(mainStackPanel, 1.0, UIAnimationHelper.SETTINGS_FADE_TIME);
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);

        Disposable.Create(()=> {

        }).DisposeWith(d);

      }).DisposeWith(disposables);
    }

    public UIScaleSettingsViewModel ViewModel
    {
      get => (UIScaleSettingsViewModel)GetValue(ViewModelProperty);
      set => SetValue(ViewModelProperty, value);
    }

    object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (UIScaleSettingsViewModel)value; }

    private void TextBlock_Loaded(object sender, RoutedEventArgs e)
    {
      TextBlock tb = sender as TextBlock;

      // This local constant shadows FrameworkElement.MaxWidth inside this method.
      const int MaxWidth = 365;

      // The text is measured at 16 px, regular style and weight, in the localization culture's
      // formatting. The TextBlock's current font size is ignored.
      var ft = new FormattedText(
        tb.Text,
        LocalizeDictionary.Instance.Culture,
        FlowDirection.LeftToRight,
        new Typeface(tb.FontFamily, FontStyles.Normal, FontWeights.Regular, FontStretches.Normal),
        16.0,
        Brushes.Black,
        new NumberSubstitution(),
        1.0);

      double actualWidth = ft.Width;
      if (actualWidth > MaxWidth)
      {
        // The font size is scaled by MaxWidth / measured width. For example, text measuring 438
        // wide gets 16*365/438 ≈ 13.33. Text within 365 keeps its font size.
        tb.FontSize = ((16 * MaxWidth) / actualWidth);
      }
    }
  }
}
