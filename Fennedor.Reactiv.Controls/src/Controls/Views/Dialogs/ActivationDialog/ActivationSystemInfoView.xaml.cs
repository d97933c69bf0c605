/*
 * Code-behind for a ReactiveUI view over ActivationSystemInfoViewModel. The constructor loads the
 * XAML, and a ViewModel dependency property implements IViewFor.
 */
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog;

namespace Fennedor.Reactiv.Controls.Views.Dialogs.ActivationDialog
{
    /// <summary>
    /// Логика взаимодействия для ActivationSystemInfoView.xaml
    /// </summary>
    public partial class ActivationSystemInfoView : UserControl, IViewFor<ActivationSystemInfoViewModel>
    {
        public ActivationSystemInfoView()
        {
            InitializeComponent();
        }

        private System.Reactive.Disposables.CompositeDisposable disposables
            = new System.Reactive.Disposables.CompositeDisposable();

        #region IViewFor

        public ActivationSystemInfoViewModel ViewModel
        {
            get { return (ActivationSystemInfoViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(ActivationSystemInfoViewModel), typeof(ActivationSystemInfoView), new PropertyMetadata(null));

        /// <summary>
        /// The untyped interface property casts to the typed one. Null passes through, but any
        /// other type throws InvalidCastException.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (ActivationSystemInfoViewModel)value; }


        #endregion

    }
}
