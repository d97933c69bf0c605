/*
 * A WPF view for WebImportDialogViewModel: it exposes ViewModel as a dependency property,
 * implements the untyped IViewFor member by casting, and binds ViewModel to DataContext for the
 * XAML bindings.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels.Dialogs;

namespace Fennedor.Reactiv.Controls.Views.Dialogs
{
    public partial class WebImportDialogView : UserControl, IViewFor<WebImportDialogViewModel>
    {
        /// <summary>
        /// Holds the DataContext binding subscription for the view's lifetime.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        #region Define the dependency properties

        public WebImportDialogViewModel ViewModel
        {
            get { return (WebImportDialogViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (WebImportDialogViewModel)value; }
        }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(WebImportDialogViewModel), typeof(WebImportDialogView), new PropertyMetadata(null));

        #endregion
        public WebImportDialogView() : base()
        {
            InitializeComponent();
            // Every ViewModel change, including the first value, is copied to DataContext.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
        }
    }
}
