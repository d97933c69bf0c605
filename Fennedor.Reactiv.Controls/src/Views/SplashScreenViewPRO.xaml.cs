/*
 * A splash window that receives a SplashScreenViewModel, centers itself on the screen given by
 * StartScreenId using its own Width and Height, and lets the user drag it with the left mouse
 * button. Calls made through ISplashScreenView are passed straight to the underlying Window
 * members, including DataContext, so replacing the data context through the interface also affects
 * the centering check.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels;


namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for SplashScreenViewPRO.xaml
    /// </summary>
    public partial class SplashScreenViewPRO : Window, ISplashScreenView
    {
        public SplashScreenViewPRO(SplashScreenViewModel viewModel)
        {
            this.InitializeComponent();

            this.DataContext = viewModel;
        }

        /// <summary>
        /// Runs once the native window handle is created and before display; if the data context is
        /// not a SplashScreenViewModel, or StartScreenId is null, centering is skipped.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var viewModel = this.DataContext as SplashScreenViewModel;

            if (viewModel == null)
            {
                return;
            }

            if (viewModel.StartScreenId.HasValue)
            {
                WindowHelper.CenterWindowOnScreenWithSize(this, viewModel.StartScreenId.Value, this.Width, this.Height);
            }
        }

        #region ISplashScreenView

        void ISplashScreenView.Show() => this.Show();
        void ISplashScreenView.Hide() => this.Hide();
        void ISplashScreenView.Close() => this.Close();

        object ISplashScreenView.DataContext
        {
            get { return this.DataContext; }
            set { this.DataContext = value; }
        }

        System.Windows.Threading.Dispatcher ISplashScreenView.Dispatcher { get { return this.Dispatcher; } }
        #endregion

        /// <summary>
        /// Only the left button starts a drag, since DragMove requires that button to be down.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }
    }
}
