/*
 * View for NoCamerasConfiguredAlertViewModel. The view model is held in a dependency property and
 * copied into DataContext through WhenAnyValue/BindTo, so XAML bindings follow each new view
 * model. The non-generic IViewFor.ViewModel casts to and from the typed property.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels.Dialogs;

namespace Fennedor.Reactiv.Controls.Views.Dialogs
{
    public partial class NoCamerasConfiguredAlertView : UserControl, IViewFor<NoCamerasConfiguredAlertViewModel>, IActivatableView
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(NoCamerasConfiguredAlertViewModel), typeof(NoCamerasConfiguredAlertView), new PropertyMetadata((PropertyChangedCallback)null));
    
        /// <summary>
        /// Holds the ViewModel-to-DataContext subscription created in the constructor.
        /// </summary>
        CompositeDisposable disposables = new CompositeDisposable();

        public NoCamerasConfiguredAlertView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(this.disposables);
        }

        #region Implementation of IViewFor

        /// <summary>
        /// The ViewModel.
        /// </summary>
        public NoCamerasConfiguredAlertViewModel ViewModel
        {
            get { return (NoCamerasConfiguredAlertViewModel)this.GetValue(ViewModelProperty); }
            set { this.SetValue(ViewModelProperty, (object)value); }
        }

        /// <inheritdoc/>
        object IViewFor.ViewModel
        {
            get
            {
                return (object)this.ViewModel;
            }
            set
            {
                // Assigning an object of another type throws InvalidCastException. Assigning null
                // clears the property.
                this.ViewModel = (NoCamerasConfiguredAlertViewModel)value;
            }
        }
        #endregion Implementation of IViewFor
    }
}
