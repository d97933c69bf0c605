/*
 * Makes the SlideShowView partial class a ReactiveUI view for SlideShowViewModel, with ViewModel
 * held in a dependency property.
 */
using System.Windows;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    // The view the Bootstrapper registers for SlideShowViewModel (which holds no slides, so the XAML shows none).
    public partial class SlideShowView : IViewFor<SlideShowViewModel>
    {
        /// <summary>
        /// The change callback copies every new value, null included, into DataContext, so the XAML
        /// bindings follow ViewModel.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(SlideShowViewModel), typeof(SlideShowView),
                new PropertyMetadata(null, (d, e) => ((SlideShowView)d).DataContext = e.NewValue));

        public SlideShowViewModel ViewModel
        {
            get => (SlideShowViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // This is a hard cast: a value of another type throws InvalidCastException, while null
            // passes.
            set => ViewModel = (SlideShowViewModel)value;
        }
    }
}
