using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// The shell's side menu; App registers it as IViewFor&lt;ShellContentMenuViewModel&gt;. Its
    /// parts bind to the view model (DataContext), whose commands are the shell's.
    /// </summary>
    public partial class ShellContentMenuView : UserControl, IViewFor<ShellContentMenuViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(ShellContentMenuViewModel), typeof(ShellContentMenuView));

        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public ShellContentMenuView()
        {
            InitializeComponent();
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
        }

        public ShellContentMenuViewModel ViewModel
        {
            get => (ShellContentMenuViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (ShellContentMenuViewModel)value; }
    }
}
