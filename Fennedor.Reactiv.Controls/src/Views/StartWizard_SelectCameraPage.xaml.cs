/*
 * Holds the camera-selection page of the start wizard: it loads its XAML and attaches OnLoaded to
 * the control's Loaded event.
 */
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Views
{
  /// <summary>
  /// Interaction logic for StartWizard_SelectCameraPage.xaml
  /// </summary>
  public partial class StartWizard_SelectCameraPage : UserControl
  {
    public StartWizard_SelectCameraPage()
    {
      InitializeComponent();

      this.Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
      _ = DataContext;
    }
  }
}
