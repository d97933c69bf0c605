using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// The thumbnail of a page frame that follows a throw to a cast screen. It paints the sheet
    /// (its PageViewModel's ThumbVisual) scaled by ThumbScaleX/Y and shifted by ThumbXOffset/YOffset,
    /// both relative to the sheet as PaginationView.SetupPageVisual computes them, so the frame's
    /// area fills the thumb.
    /// </summary>
    public partial class PageThumb : UserControl
    {
        private PageViewModel viewModel;

        public PageThumb()
        {
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                if (viewModel != null)
                    viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                viewModel = DataContext as PageViewModel;
                if (viewModel != null)
                    viewModel.PropertyChanged += OnViewModelPropertyChanged;
                Refresh();
            };
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e) => Refresh();

        private void Refresh()
        {
            if (viewModel?.ThumbVisual == null)
            {
                ThumbBorder.Background = null;
                return;
            }

            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(viewModel.ThumbScaleX, viewModel.ThumbScaleY));
            transform.Children.Add(new TranslateTransform(viewModel.ThumbXOffset, viewModel.ThumbYOffset));
            ThumbBorder.Background = new VisualBrush(viewModel.ThumbVisual)
            {
                Stretch = Stretch.Fill,
                RelativeTransform = transform,
            };
        }
    }
}
