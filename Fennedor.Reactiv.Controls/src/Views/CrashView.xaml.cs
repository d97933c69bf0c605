/*
 * Binds the crash view model and shuts the whole application down either when the view unloads or
 * when its close button is clicked; the parameterless constructor binds no view model.
 */
using System.Windows;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for CrashView.xaml
    /// </summary>
    public partial class CrashView
    {
        public CrashView()
            : this(null)
        {
        }

        public CrashView(CrashViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
            this.Unloaded += CrashViewUnloaded;
        }

        private void CrashViewUnloaded(object sender, RoutedEventArgs e)
        {
            // The handler detaches itself first, so it runs at most once for this view.
            this.Unloaded -= CrashViewUnloaded;
            Application.Current.Shutdown();
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
