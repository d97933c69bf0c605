/*
 * Shows ContentSource through a Transitionals element taken from the control template, so that
 * changes of content play the chosen Transition. Both dependency properties forward their changes
 * to that element once OnApplyTemplate has found it. The Loaded handler pushes the current values,
 * which covers anything set before the template was applied.
 */
using System.Windows;
using System.Windows.Controls;
using Transitionals;
using Transitionals.Controls;

namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// Interaction logic for TransitionContentControl.xaml
    /// </summary>
    [TemplatePart(Name = SLIDESHOW, Type = typeof(Slideshow))]
    public partial class TransitionContentControl : UserControl
    {
        /// <summary>
        /// OnApplyTemplate looks this name up and casts the result to TransitionElement; a missing
        /// part or one of another type leaves te null.
        /// </summary>
        internal const string SLIDESHOW = "PART_Slideshow";
        /// <summary>
        /// Stays null until OnApplyTemplate runs; the change callbacks skip forwarding while it is
        /// null.
        /// </summary>
        private TransitionElement te;

        public object ContentSource
        {
            get { return (object)GetValue(ContentSourceProperty); }
            set { SetValue(ContentSourceProperty, value); }
        }

        public static readonly DependencyProperty TransitionProperty =
            DependencyProperty.Register("Transition", typeof(Transition), typeof(TransitionContentControl),
            new FrameworkPropertyMetadata(TransitionChanged));

        public static readonly DependencyProperty ContentSourceProperty =
           DependencyProperty.Register("ContentSource", typeof(object), typeof(TransitionContentControl),
           new FrameworkPropertyMetadata(ContentChanged));

        public Transition Transition
        {
            get { return (Transition)GetValue(TransitionProperty); }
            set { SetValue(TransitionProperty, value); }
        }

        static TransitionContentControl()
        {
            // Makes WPF look up the default theme style keyed by this type rather than by
            // UserControl.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(TransitionContentControl), new FrameworkPropertyMetadata(typeof(TransitionContentControl)));
        }

        private static void TransitionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TransitionContentControl tcc = (TransitionContentControl)d;
            tcc.Transition = (Transition)e.NewValue;
            // Values set before the template is applied aren't lost, because the Loaded handler
            // copies them over.
            if (tcc.te != null)
                tcc.te.Transition = tcc.Transition;
        }

        private static void ContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TransitionContentControl tcc = (TransitionContentControl)d;
            tcc.ContentSource = (object)e.NewValue;
            if (tcc.te != null)
                tcc.te.Content = tcc.ContentSource;
        }

        public TransitionContentControl()
        {
            InitializeComponent();
            this.Loaded += TransitionContentControlLoaded;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The lookup is done against this control's template, with this control as the
            // templated parent.
            te = this.Template.FindName(SLIDESHOW, this) as TransitionElement;
        }

        void TransitionContentControlLoaded(object sender, RoutedEventArgs e)
        {
            // Assumes OnApplyTemplate has already found the part, because te is used here without
            // a null check.
            te.Content = this.ContentSource;
            te.Transition = this.Transition;
        }
    }
}
