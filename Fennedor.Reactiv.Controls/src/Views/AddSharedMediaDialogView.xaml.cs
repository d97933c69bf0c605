/*
 * Hosts the content of the add-shared-media dialog. It is wired the same way as the add-media
 * dialog view, but it saves into the AddSharedMediaDialogLeft and AddSharedMediaDialogSize
 * settings. DataContext follows ViewModel for the whole life of the control. Each deactivation
 * records the host window's placement in the PlayerSettings service from the Splat locator.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.WindowsAPICodePack.Shell;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shapes;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;
using Path = System.IO.Path;

namespace Fennedor.Reactiv.Views
{
  /// <summary>
  /// Interaction logic for AddSharedMediaDialogView.xaml
  /// </summary>
  public partial class AddSharedMediaDialogView : UserControl, IViewFor<AddSharedMediaDialogViewModel>, IDisposable
  {
    private bool disposedValue;

    /// <summary>
    /// The as-cast getter turns a stored value of the wrong type into null rather than an
    /// exception.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
      DependencyProperty.Register(nameof(ViewModel), typeof(AddSharedMediaDialogViewModel), typeof(AddSharedMediaDialogView));

    public AddSharedMediaDialogViewModel ViewModel
    {
      get => GetValue(ViewModelProperty) as AddSharedMediaDialogViewModel;
      set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// This lets ReactiveUI set the view model untyped. Anything that is not an
    /// AddSharedMediaDialogViewModel becomes null.
    /// </summary>
    object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as AddSharedMediaDialogViewModel; }

    private readonly CompositeDisposable disposables = new();

    public AddSharedMediaDialogView()
    {
      InitializeComponent();
      // DataContext is kept equal to ViewModel through a subscription owned by disposables, which
      // outlives individual activations.
      this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
      this.WhenActivated(d =>
      {

        // The disposable is registered in the activation scope, so its action runs at
        // deactivation. Window.GetWindow locates the window hosting this control, and its position
        // and actual rendered size are copied into the settings.
        Disposable.Create(() =>
        {
            PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();
            Window w = Window.GetWindow(this);
            playerSettings.AddSharedMediaDialogLeft = new Point(w.Left, w.Top);
            playerSettings.AddSharedMediaDialogSize = new Size(w.ActualWidth, w.ActualHeight);
        }).DisposeWith(d);

      }).DisposeWith(disposables);
    }

    protected virtual void Dispose(bool disposing)
    {
      // The guard means repeated Dispose calls after the first change nothing.
      if (!disposedValue)
      {
        disposedValue = true;
      }
    }

    public void Dispose()
    {
      Dispose(disposing: true);
    }
  }
}
