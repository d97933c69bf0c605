using ReactiveUI;
using Fennedor.Reactiv.ViewModels;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fennedor.Controls;
using System.Reactive.Linq;
using System.Reactive;
using Fennedor.Input;
using Splat;
using Fennedor.Reactiv.Resources;
using System.Media;
using Windows.UI.Composition;
using System.Linq;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for WebcamRenderView.xaml
    /// </summary>
    public partial class WebcamRenderView : UserControl, IViewFor<WebcamThumbnailViewModel>, IDisposable
    {
        /// <summary>
        /// The view owns one CompositeDisposable. The DataContext binding and the activation
        /// subscription both go into it, so Dispose tears down both.
        /// </summary>
        public WebcamRenderView()
        {
            InitializeComponent();

            // Mirrors ViewModel into DataContext so XAML bindings follow whichever view model is
            // assigned, including null.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(this.disposables);                

            // The brush is pointed at the view model's visual only if a view model exists when
            // activation runs. A view model assigned afterwards is not picked up until the next
            // activation.
            this.WhenActivated(d =>
            {
                if (ViewModel != null)
                {
                    WebCamBrush.Visual = ViewModel.ScreenVisual; 

                    Disposable.Create(() =>
                    {
                    }).DisposeWith(d);
                }

                Disposable.Create(() =>
                {
                }).DisposeWith(d);

            })
            .DisposeWith(this.disposables);
        }

        /// <summary>
        /// Stored as a dependency property so ViewModel can be set through XAML binding as well as
        /// from code.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(WebcamThumbnailViewModel), typeof(WebcamRenderView));
        public WebcamThumbnailViewModel ViewModel
        {
            get { return (WebcamThumbnailViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
        object IViewFor.ViewModel
        {
            get { return this.ViewModel; }
            set { this.ViewModel = (WebcamThumbnailViewModel)value; }
        }

        private void Host_Loaded(object sender, RoutedEventArgs e)
        {
            UIThreadHelper.Run(() =>
            {
            });
        }


        #region Dispose

        // Track whether Dispose has been called. 
        private bool disposed = false;
        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Repeat calls do nothing, because of the disposed flag and the IsDisposed check. With
        /// disposing false nothing is released; only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called. 
            if (!this.disposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources. 
                if (disposing)
                {
                    // Dispose managed resources.
                    if (disposables != null && !disposables.IsDisposed)
                    {
                        disposables.Dispose();
                    }
                }

                // Note disposing has been done.
                disposed = true;
            }
        }

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method 
        // does not get called. 
        // It gives your base class the opportunity to finalize. 
        // Do not provide destructors in types derived from this class.
        ~WebcamRenderView()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of 
            // readability and maintainability.
            Dispose(false);
        }

        /// <summary>
        /// Finalization is suppressed after explicit disposal, since the finalizer would only call
        /// Dispose(false), which releases nothing here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
