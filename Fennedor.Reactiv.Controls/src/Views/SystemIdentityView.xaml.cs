/*
 * Lets the user edit the device identity in two forms, each with its own submit button: one takes
 * organization and meeting-room names, the other takes personal name, company, phone and email. On
 * activation the fields are filled from the view model and both buttons are disabled. The
 * TextChanged handlers then enable a button only while its fields differ from the stored values,
 * and they refresh the DeviceName preview. Submitting is refused while any screen-mirroring client
 * is connected; otherwise the button is disabled and the matching view model call is awaited.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Threading;
using CefSharp.DevTools.WebAuthn;
using Splat;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Services;
using Fennedor.Services.WindowsServices;
using Fennedor.Services;
using Fennedor.Reactiv.Resources;

namespace Fennedor.Reactiv.Views;

/// <summary>
/// Interaction logic for SystemIdentityView.xaml
/// </summary>
public partial class SystemIdentityView : UserControl, IViewFor<SystemIdentityViewModel>, IDisposable
{
  bool disposed = false;
  readonly CompositeDisposable disposables = new CompositeDisposable();

  // Using a DependencyProperty as the backing store for ViewModel.  This enables animation, styling, binding, etc...
  public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
    nameof(ViewModel),
    typeof( SystemIdentityViewModel ),
    typeof( SystemIdentityView )
    );

  public SystemIdentityView()
  {
    InitializeComponent();
    this.WhenAnyValue( x => x.ViewModel ).BindTo( this, x => x.DataContext ).DisposeWith( disposables );
    // Widths scale with UIScaleFactor; with a factor of 1.5 the Viewbox spans 450 to 900.
    var playerSettings = Locator.Current.GetService<PlayerSettings>()!;
    Viewbox.MinWidth = 300 * playerSettings.UIScaleFactor;
    Viewbox.MaxWidth = 600 * playerSettings.UIScaleFactor;
    this.WhenActivated( d =>
    {
      OrganizationName.Text = ViewModel!.OrganizationName;
      MeetingRoomName.Text = ViewModel!.MeetingRoomName;

      // The button starts disabled until the user changes one of the two fields.
      SubmitButton.IsEnabled = false;

      PersonalName.Text = ViewModel!.LaptopName;
      PersonalCompany.Text = ViewModel!.LaptopOrganizationName;
      PersonalPhoneNumber.Text = ViewModel!.LaptopPhoneNumber;
      PersonalEmail.Text = ViewModel!.LaptopEmail;

      // This is disabled after filling the laptop fields, since their boxes raise
      // PRO_TextChanged when their Text is set.
      SubmitButtonLaptop.IsEnabled = false;

      //  Fade visual content
      Fennedor.Reactiv.Controls.UIAnimationHelper.ReleaseOpacityAnimator( mainGrid );
      mainGrid.Opacity = 0.0;
      this.Dispatcher.BeginInvoke( () => { UIAnimationHelper.OpacityToAnimator( mainGrid, 1.0, UIAnimationHelper.SETTINGS_FADE_TIME ); }, System.Windows.Threading.DispatcherPriority.ContextIdle );

      Disposable.Create( () => { } ).DisposeWith( d );
    }).DisposeWith( disposables );
  }


  /// <summary>
  /// This enables the button while either field differs from the view model, so typing and then
  /// reverting to the original text disables it again. It needs ViewModel set whenever text
  /// changes.
  /// </summary>
  private void IWB_TextChanged( object sender, TextChangedEventArgs e )
  {
    SubmitButton.IsEnabled = OrganizationName.Text != ViewModel!.OrganizationName || MeetingRoomName.Text != ViewModel!.MeetingRoomName;
    DeviceName.Text = ViewModel!.BuildDeviceName( MeetingRoomName.Text, OrganizationName.Text );
  }

  private void PRO_TextChanged( object sender, TextChangedEventArgs e )
  {
    SubmitButtonLaptop.IsEnabled = PersonalName.Text != ViewModel!.LaptopName || PersonalCompany.Text != ViewModel!.LaptopOrganizationName || PersonalPhoneNumber.Text != ViewModel!.LaptopPhoneNumber || PersonalEmail.Text != ViewModel!.LaptopEmail;
    // The preview is built from personal name and company, passed in the slots that
    // IWB_TextChanged uses for room and organization.
    DeviceName.Text = ViewModel!.BuildDeviceName( PersonalName.Text, PersonalCompany.Text );
  }

  /// <summary>
  /// The handler is async void so the event can await. While any AirPlay, Miracast or Chromecast
  /// client is connected, it shows the dialog instead of saving.
  /// </summary>
  private async void SubmitButton_Click( object sender, RoutedEventArgs e )
  {
    var screenMirrorService = Locator.Current.GetService<IScreenMirrorService>()!;
    if ( screenMirrorService.AirplayClients.Count > 0 || screenMirrorService.MiracastClients.Count > 0 || screenMirrorService.ChromecastClients.Count > 0 )
    {
      await Locator.Current.GetService<IStandardMessageBoxService>()!.ShowMessageBoxAsync(
        NonTranslatedStrings.PleaseCloseAllScreenMirrorConnections,
        StandardMessageBoxButton.OK,
        StandardMessageBoxImage.Information,
        true ); // true = don't position on owner (because there are no windows)
    }
    else
    {
      // The button is disabled before the await so repeated clicks cannot start a second update
      // while one runs.
      SubmitButton.IsEnabled = false;
      await ViewModel?.SetIWBDeviceIdentity( OrganizationName.Text, MeetingRoomName.Text )!;
    }
  }

  private async void SubmitButtonLaptop_Click( object sender, RoutedEventArgs e )
  {
    var screenMirrorService = Locator.Current.GetService<IScreenMirrorService>()!;
    if ( screenMirrorService.AirplayClients.Count > 0 || screenMirrorService.MiracastClients.Count > 0 || screenMirrorService.ChromecastClients.Count > 0 ) // All Clients should be 0
    {
      await Locator.Current.GetService<IStandardMessageBoxService>()!.ShowMessageBoxAsync(
        NonTranslatedStrings.PleaseCloseAllScreenMirrorConnections,
        StandardMessageBoxButton.OK,
        StandardMessageBoxImage.Information,
        true ); // true = don't position on owner (because there are no windows)
    }
    else
    {
      SubmitButtonLaptop.IsEnabled = false;
      await ViewModel?.SetPRODeviceIdentity( PersonalName.Text, PersonalCompany.Text, PersonalPhoneNumber.Text, PersonalEmail.Text )!;
    }
  }

  public SystemIdentityViewModel? ViewModel { get => (SystemIdentityViewModel?)GetValue( ViewModelProperty ); set => SetValue( ViewModelProperty, value ); }
  /// <summary>
  /// Unlike a cast, as yields null for an object of another type instead of throwing.
  /// </summary>
  object? IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as SystemIdentityViewModel; }

  /// <summary>
  /// Only the first call does any work. From the finalizer, disposing is false and the managed
  /// disposables are left alone.
  /// </summary>
  protected virtual void Dispose( bool disposing )
  {
    if ( !disposed )
    {
      if ( disposing )
      {
        disposables.Dispose();
      }

      disposed = true;
    }
  }

  ~SystemIdentityView()
  {
    Dispose( false );
  }

  public void Dispose()
  {
    // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
    Dispose( true );
    // The finalizer is no longer needed once managed cleanup has run.
    GC.SuppressFinalize( this );
  }
}
