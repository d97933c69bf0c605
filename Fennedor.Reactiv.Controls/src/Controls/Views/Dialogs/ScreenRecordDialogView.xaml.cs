/*
 * Hosts a ReactiveUI view for the screen-record dialog. The view model is stored in a WPF
 * dependency property and copied into DataContext, so XAML bindings resolve against it.
 */
using System.Windows;
using System.Reactive.Disposables;
using System.Windows.Controls;

using Fennedor.Helpers;
using Fennedor.Extensions;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Microsoft.Graph;
using ReactiveUI;

namespace Fennedor.Reactiv.Controls.Views.Dialogs;

/// <summary>
/// Interaction logic for ScreenRecordDialogView.xaml
/// </summary>
public partial class ScreenRecordDialogView : UserControl, IViewFor<Fennedor.Reactiv.ViewModels.Dialogs.ScreenRecordDialogViewModel>, IActivatableView
{
    /// <summary>
    /// Backed by ViewModelProperty so WPF bindings and styles can assign the view model as well as
    /// code.
    /// </summary>
    public Fennedor.Reactiv.ViewModels.Dialogs.ScreenRecordDialogViewModel ViewModel
    {
        get => (Fennedor.Reactiv.ViewModels.Dialogs.ScreenRecordDialogViewModel)this.GetValue(ViewModelProperty);
        set => this.SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// Non-generic IViewFor entry point; the setter casts, so assigning an object of another type
    /// throws InvalidCastException.
    /// </summary>
    object IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (ScreenRecordDialogViewModel)value;
    }

    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(ScreenRecordDialogViewModel), typeof(Fennedor.Reactiv.Controls.Views.Dialogs.ScreenRecordDialogView), new PropertyMetadata(null));

    /// <summary>
    /// Owns the ViewModel-to-DataContext subscription created in the constructor.
    /// </summary>
    private CompositeDisposable disposables = new CompositeDisposable();

    public ScreenRecordDialogView()
    {
        InitializeComponent();
        // WhenAnyValue emits the current value first and then each change, so DataContext follows
        // ViewModel from construction onward, including a null value.
        this.WhenAnyValue(x => x.ViewModel)
            .BindTo(this, x => x.DataContext)
            .DisposeWith(disposables);


    }
}
