/*
 * Hosts the content of the add-media dialog. It mirrors its view model into DataContext for the
 * XAML bindings. When ReactiveUI deactivates the control, it writes the host window's top-left
 * corner and rendered size into the shared PlayerSettings service.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using ReactiveUI;
using Splat;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels;
using System.Windows.Interop;
using DevExpress.Xpf.Spreadsheet;
using System.IO;
using System.Windows.Forms.VisualStyles;

namespace Fennedor.Reactiv.Views
{
  /// <summary>
  /// Interaction logic for AddMediaDialogView.xaml
  /// </summary>
  public partial class AddMediaDialogView : UserControl, IViewFor<AddMediaDialogViewModel>, IDisposable
  {
    private bool disposedValue;

    /// <summary>
    /// Stores ViewModel as a dependency property. Because the getter uses an as-cast, it returns
    /// null when any other type was stored.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
      DependencyProperty.Register(nameof(ViewModel), typeof(AddMediaDialogViewModel), typeof(AddMediaDialogView));

    public AddMediaDialogViewModel ViewModel
    {
      get => GetValue(ViewModelProperty) as AddMediaDialogViewModel;
      set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// This is the untyped IViewFor entry point that ReactiveUI uses. Assigning an object of
    /// another type stores null instead of throwing.
    /// </summary>
    object IViewFor.ViewModel { get => ViewModel; set => ViewModel = value as AddMediaDialogViewModel; }

    private readonly CompositeDisposable disposables = new();

    public AddMediaDialogView()
    {
      InitializeComponent();

      // The subscription is held in the control-wide disposables, not the activation scope, so
      // DataContext keeps following ViewModel across deactivate and activate cycles.
      this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);

      this.WhenActivated(d => {

        // This action runs when the activation scope is disposed, that is, on deactivation. At
        // that point it reads the host window's Left/Top and ActualWidth/ActualHeight.
        Disposable.Create(() =>
        {
            PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();
            Window w = Window.GetWindow(this);
            playerSettings.AddNewWindowTopLeft = new Point(w.Left, w.Top);
            playerSettings.AddNewWindowSize = new Size(w.ActualWidth, w.ActualHeight);
        }).DisposeWith(d);

      }).DisposeWith(disposables);
    }
    protected virtual void Dispose(bool disposing)
    {
      // Only the first call sets the flag; later calls fall through.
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
