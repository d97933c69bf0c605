/*
 * A splash window that takes a SplashScreenViewModel as its data context, moves itself onto the
 * screen the view model names once its native handle exists, and can be dragged with the left
 * mouse button. The ISplashScreenView members forward to the Window's own Show, Hide, Close,
 * DataContext and Dispatcher, so callers holding only the interface drive this same window.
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
    /// Interaction logic for NewlineSplashScreenView.xaml
    /// </summary>
    public partial class NewlineSplashScreenView : Window, ISplashScreenView
    {
        public NewlineSplashScreenView(SplashScreenViewModel viewModel)
        {
            this.InitializeComponent();

            this.DataContext = viewModel;
        }

        /// <summary>
        /// Runs after the native window handle exists but before first display, so the window is
        /// placed before it appears; a data context of another type or a null StartScreenId leaves
        /// the default placement.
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
        /// Filtered to the left button because DragMove requires the left button to be held down.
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
