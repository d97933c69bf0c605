/*
 * Shows content in an overlay whose size and content come from dependency properties. The values
 * are pushed onto a named ContentPresenter in the control template. OnApplyTemplate looks up the
 * template's grid and presenter and copies the current values across. After that, each property's
 * change callback updates the presenter directly. A touch that lands on the grid itself, not on
 * the content, runs the LightBoxViewModel's CloseCommand.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls
{
    [TemplatePart(Name = GRID, Type = typeof(Grid))]
    [TemplatePart(Name = CONTENT, Type = typeof(ContentPresenter))]
    /// <summary>
    /// Interaction logic for LightBox.xaml
    /// </summary>
    public partial class LightBox : UserControl
    {
        /// <summary>
        /// Names the control template must give its backdrop grid and content presenter;
        /// OnApplyTemplate finds them by these names.
        /// </summary>
        internal const string GRID = "PART_LightBox";
        internal const string CONTENT = "PART_Content";

        ContentPresenter cp;
        Grid grid;

        // Dependency Property
        public static readonly DependencyProperty ContentWidthProperty = DependencyProperty.Register("ContentWidth", typeof(int), typeof(LightBox), new FrameworkPropertyMetadata(300, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ContentWidthChanged));
        /// <summary>
        /// Width in device-independent units given to the presenter; defaults to 300.
        /// </summary>
        public int ContentWidth
        {
            get { return (int)GetValue(ContentWidthProperty); }
            set { SetValue(ContentWidthProperty, value); }
        }

        // Dependency Property
        public static readonly DependencyProperty ContentHeightProperty = DependencyProperty.Register("ContentHeight", typeof(int), typeof(LightBox), new FrameworkPropertyMetadata(300, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault , ContentHeightChanged));
        public int ContentHeight
        {
            get { return (int)GetValue(ContentHeightProperty); }
            set { SetValue(ContentHeightProperty, value); }
        }

        // Dependency Property
        public static readonly DependencyProperty UIElementContentProperty = DependencyProperty.Register("UIElementContent",
            typeof(object), typeof(LightBox), new PropertyMetadata(FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, UiElementContentChanged ));
        /// <summary>
        /// The object shown in the presenter.
        /// </summary>
        public object UIElementContent
        {
            get { return GetValue(UIElementContentProperty); }
            set { SetValue(UIElementContentProperty, value); }
        }


        // static constructor
        static LightBox()
        {
            // Makes WPF look up the default style keyed on the LightBox type.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(LightBox), new FrameworkPropertyMetadata(typeof(LightBox)));
        }

        private static void ContentWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (LightBox)d;
            control.ContentWidth = (int)e.NewValue;
            // cp is null until OnApplyTemplate has run, so a change made earlier is only stored
            // here and copied over when the template is applied.
            if (control.cp != null) control.cp.Width = (int)e.NewValue;
        }


        private static void ContentHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (LightBox)d;
            control.ContentHeight = (int)e.NewValue;
            if (control.cp != null) control.cp.Height = (int)e.NewValue;
        }

        private static void UiElementContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (LightBox)d;
            control.UIElementContent = e.NewValue;
            if (control.cp != null) control.cp.Content = e.NewValue;
        }


        // constructor
        public LightBox()
        {
            InitializeComponent();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The grid's DataContext later supplies the view model for closing.
            grid = this.Template.FindName(GRID, this) as Grid;
            grid.ApplyTemplate();
            cp = grid.FindName(CONTENT) as ContentPresenter;
            // The presenter gets its content and size only here, once per template application.
            // Later property changes are pushed to it by the change callbacks.
            cp.Content = UIElementContent;
            cp.Width = ContentWidth;
            cp.Height = ContentHeight;

            // The PreviewTouchDown tunnelling handler on the grid sees touches before the content
            // does.
            if (grid != null)
            {
                grid.PreviewTouchDown += GridTouchDown;
            }

        }

        private void GridTouchDown(object sender, TouchEventArgs e)
        {
            var viewModel = grid.DataContext as LightBoxViewModel;
            // e.Source equals the grid only when the touch hit the backdrop, not an element inside
            // the content.
            if (viewModel != null && e.Source == grid)
            {
                // ReactiveUI's command Execute returns a cold observable, so Subscribe is what
                // actually runs the command; the view model is passed as its parameter.
                viewModel.CloseCommand.Execute(viewModel).Subscribe();
            }

            // A touch sourced from the backdrop grid is marked handled, so it goes no
            // further. Other touches pass on to the shown content.
            if (e.Source == grid)
            {
                e.Handled = true;
            }
        }
    }

}
