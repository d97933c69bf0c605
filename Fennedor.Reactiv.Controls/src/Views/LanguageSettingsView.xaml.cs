/*
 * Shows the language settings view and fades its content in each time ReactiveUI activates it. The
 * ViewModel dependency property is mirrored into DataContext for the XAML bindings, and each
 * activation resets mainStackPanel to transparent before queueing a fade back to full opacity.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views;

/// <summary>
/// Interaction logic for LanguageSettingsView.xaml
/// </summary>
public partial class LanguageSettingsView : UserControl, IViewFor<LanguageSettingsViewModel>
{
  private CompositeDisposable disposables = new CompositeDisposable();

  // Using a DependencyProperty as the backing store for ViewModel.  This enables animation, styling, binding, etc...
  public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
    nameof(ViewModel),
    typeof( LanguageSettingsViewModel ),
    typeof( LanguageSettingsView )
    );

  public LanguageSettingsView()
  {
    InitializeComponent();
    // This follows later ViewModel assignments too, so replacing the view model rebinds the XAML
    // without extra code.
    this.WhenAnyValue( x => x.ViewModel ).BindTo( this, x => x.DataContext ).DisposeWith( disposables );
    var dependecyResolver = Locator.Current.GetService<PlayerSettings>()!;

    this.WhenActivated( d =>
    {
      //  Fade visual content
      Fennedor.Reactiv.Controls.UIAnimationHelper.ReleaseOpacityAnimator( mainStackPanel );
      mainStackPanel.Opacity = 0.0;
      // ContextIdle runs after higher-priority dispatcher work such as layout and rendering, so
      // the fade starts once the panel has been drawn transparent.
      this.Dispatcher.BeginInvoke( () => { UIAnimationHelper.OpacityToAnimator( mainStackPanel, 1.0, UIAnimationHelper.SETTINGS_FADE_TIME ); }, System.Windows.Threading.DispatcherPriority.ContextIdle );
      Disposable.Create( () => { } ).DisposeWith( d );
    }).DisposeWith( disposables );
  }

  public LanguageSettingsViewModel? ViewModel
  {
    get => (LanguageSettingsViewModel?)GetValue( ViewModelProperty );
    set => SetValue( ViewModelProperty, value );
  }

  /// <summary>
  /// The explicit cast throws InvalidCastException for any non-null object that is not a
  /// LanguageSettingsViewModel, while null passes through.
  /// </summary>
  object? IViewFor.ViewModel { get => ViewModel; set => ViewModel = (LanguageSettingsViewModel?)value; }
}
