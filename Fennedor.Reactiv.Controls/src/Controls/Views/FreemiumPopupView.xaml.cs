/*
 * Hosts a popup user control whose ViewModel is a WPF dependency property; the constructor loads
 * the XAML and then copies each ViewModel value into DataContext, so the XAML bindings follow
 * whichever view model is assigned.
 */
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls.Views;

using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;

public partial class FreemiumPopupView : UserControl, IViewFor<FreemiumPopupViewModel>, IActivatableView
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel),
        typeof(FreemiumPopupViewModel),
        typeof(FreemiumPopupView),
        new PropertyMetadata(null)
    );

    public FreemiumPopupView()
    {
        this.InitializeComponent();

        // Field initializers run before the constructor body, so disposables already exists here.
        this.WhenAnyValue(x => x.ViewModel)
            .BindTo(this, x => x.DataContext)
            .DisposeWith(disposables);
            
    }

    private CompositeDisposable disposables = new CompositeDisposable();

    public FreemiumPopupViewModel ViewModel
    {
        get => (FreemiumPopupViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        // A value that is not a FreemiumPopupViewModel throws InvalidCastException, and null
        // passes through.
        set => ViewModel = (FreemiumPopupViewModel)value! ?? null!;
    }
}
