/*
 * A splash window bound to a SplashScreenViewModel that positions itself on the view model's start
 * screen before it first appears and follows left-button drags. Its explicit ISplashScreenView
 * members only forward to the Window's Show, Hide, Close, DataContext and Dispatcher, so the
 * interface and the window act on the same state.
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
    /// Interaction logic for SplashScreenView.xaml
    /// </summary>
    public partial class SplashScreenView : Window, ISplashScreenView
    {
        public SplashScreenView(SplashScreenViewModel viewModel)
        {
            this.InitializeComponent();

            this.DataContext = viewModel;
        }

        /// <summary>
        /// The native handle exists at this point but the window is not yet shown, so centering
        /// here happens before the first paint; without a SplashScreenViewModel or a StartScreenId
        /// the window keeps its default position.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var viewModel = this.DataContext as SplashScreenViewModel;

            if(viewModel == null)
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

        /// <summary>
        /// Exposes the window's Dispatcher so interface users can reach the thread that owns this
        /// window.
        /// </summary>
        System.Windows.Threading.Dispatcher ISplashScreenView.Dispatcher { get { return this.Dispatcher; } }
        #endregion

        /// <summary>
        /// DragMove needs the left button pressed, hence the button check.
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
