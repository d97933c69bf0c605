/*
 * Hosts a user control whose data context is a new annotation view model, with EditMode switched
 * off before it is bound.
 */
using System.CodeDom;
using System.Windows;
using System.Windows.Controls;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Fennedor.Reactiv.ViewModels;
using ReactiveUI;

namespace Fennedor.Reactiv.Controls
{
	/// <summary>
	/// Interaction logic for AnnotationView.xaml
	/// </summary>
	public partial class AnnotationViewUHD : UserControl
    {
        private AnnotationViewModel annotationVm;
        public AnnotationViewUHD()
        {
            InitializeComponent();
            this.annotationVm =  new AnnotationViewModel(null);
            this.annotationVm.EditMode = false;
            // Assigned last, so bindings first read the view model with EditMode already false.
            this.DataContext = this.annotationVm;
        }
    }
}
