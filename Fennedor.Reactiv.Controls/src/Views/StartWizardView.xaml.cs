/*
 * Hosts the start wizard. The Done button marks the wizard as completed in the shared
 * PlayerSettings. On its first deactivation the control disposes its own subscriptions.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;
using ReactiveUI;
using Splat;

namespace Fennedor.Reactiv.Views
{
  /// <summary>
  /// Interaction logic for StartWizardView.xaml
  /// </summary>
  public partial class StartWizardView : UserControl, IViewFor<StartWizardViewModel>, IDisposable
  {
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(StartWizardViewModel), typeof(StartWizardView));

    public StartWizardViewModel ViewModel
    {
      get => (StartWizardViewModel)GetValue(ViewModelProperty);
      set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// The direct cast throws InvalidCastException for a value of the wrong type.
    /// </summary>
    object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (StartWizardViewModel)value; }

    private CompositeDisposable disposables = new();

    public StartWizardView()
    {
      InitializeComponent();
      // DataContext follows every ViewModel change until disposables is disposed.
      this.disposables.Add(this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext));

      this.WhenActivated(
        waDisposables =>
        {
          // Deactivation calls Dispose, which tears down the DataContext binding and the
          // WhenActivated registration itself. After the first deactivation, the view therefore no
          // longer tracks ViewModel or reacts to later activations.
          Disposable.Create(() =>
          {
            this.Dispose();
          }).DisposeWith(waDisposables);
        }).DisposeWith(this.disposables);
    }

    public void Dispose()
    {
      this.disposables.Dispose();
    }

    /// <summary>
    /// Completion is persisted only through this flag on the locator-provided settings object.
    /// </summary>
    private void Done_Click(object sender, RoutedEventArgs e)
    {
      PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();
      playerSettings.IsStartWizardCompleted = true;
    }
  }
}
