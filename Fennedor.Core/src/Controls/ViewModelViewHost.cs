using System.Windows;
using System.Windows.Controls;
using ReactiveUI;

namespace Fennedor.Controls
{
    /// <summary>
    /// Shows the view registered for ViewModel (and ViewContract) through ReactiveUI's view
    /// locator: the view is resolved whenever either changes, gets the view model and becomes the
    /// content. When no view is registered, the view model itself is the content (data templates
    /// apply); without a view model the content is DefaultContent.
    /// </summary>
    public class ViewModelViewHost : ContentControl, IViewFor
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(object), typeof(ViewModelViewHost), new PropertyMetadata(null, OnChanged));

        public static readonly DependencyProperty ViewContractProperty = DependencyProperty.Register(
            nameof(ViewContract), typeof(string), typeof(ViewModelViewHost), new PropertyMetadata(null, OnChanged));

        public static readonly DependencyProperty DefaultContentProperty = DependencyProperty.Register(
            nameof(DefaultContent), typeof(object), typeof(ViewModelViewHost), new PropertyMetadata(null, OnChanged));

        public object ViewModel
        {
            get => GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        public string ViewContract
        {
            get => (string)GetValue(ViewContractProperty);
            set => SetValue(ViewContractProperty, value);
        }

        public object DefaultContent
        {
            get => GetValue(DefaultContentProperty);
            set => SetValue(DefaultContentProperty, value);
        }

        public IViewLocator ViewLocator { get; set; }

        /// <summary>The view shown (the resolved view, or whatever else is the content now).</summary>
        public object VisualChild => Content;

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((ViewModelViewHost)d).ResolveView();

        private void ResolveView()
        {
            var viewModel = ViewModel;
            if (viewModel == null)
            {
                Content = DefaultContent;
                return;
            }

            var locator = ViewLocator ?? ReactiveUI.ViewLocator.Current;
            var view = locator.ResolveView(viewModel, ViewContract);
            if (view == null)
            {
                Content = viewModel;
                return;
            }

            view.ViewModel = viewModel;
            Content = view;
        }
    }
}
