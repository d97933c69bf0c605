using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// The shell content above the status bar; App registers it as IViewFor&lt;LayoutManagerViewModel&gt;, and the
    /// shell's "LayoutManagerView" host shows it. Its parts bind to the view model (DataContext).
    /// </summary>
    public partial class LayoutManagerView : UserControl, IViewFor<LayoutManagerViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(LayoutManagerViewModel), typeof(LayoutManagerView));

        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public LayoutManagerView()
        {
            InitializeComponent();
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
        }

        public LayoutManagerViewModel ViewModel
        {
            get => (LayoutManagerViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (LayoutManagerViewModel)value; }
    }
}
