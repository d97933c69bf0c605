// Stand-in for Transitionals: TransitionElement shows its content and, when the content changes and a transition
// is set, brings the new content in over the transition's duration (a fade: this stand-in has no 3D rotation).
// RotateTransition keeps its direction; Slideshow is a TransitionElement the app names as a template part.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Transitionals
{
    public class Transition : DependencyObject
    {
        public static readonly DependencyProperty DurationProperty = DependencyProperty.Register(
            nameof(Duration), typeof(Duration), typeof(Transition), new PropertyMetadata(new Duration(TimeSpan.FromSeconds(0.5))));

        public Duration Duration
        {
            get => (Duration)GetValue(DurationProperty);
            set => SetValue(DurationProperty, value);
        }
    }
}

namespace Transitionals.Transitions
{
    public enum RotateDirection
    {
        Up,
        Down,
        Left,
        Right,
    }

    public class RotateTransition : Transition
    {
        public static readonly DependencyProperty DirectionProperty = DependencyProperty.Register(
            nameof(Direction), typeof(RotateDirection), typeof(RotateTransition), new PropertyMetadata(RotateDirection.Left));

        public RotateDirection Direction
        {
            get => (RotateDirection)GetValue(DirectionProperty);
            set => SetValue(DirectionProperty, value);
        }
    }
}

namespace Transitionals.Controls
{
    public class TransitionElement : ContentControl
    {
        public static readonly DependencyProperty TransitionProperty = DependencyProperty.Register(
            nameof(Transition), typeof(Transition), typeof(TransitionElement), new PropertyMetadata(null));

        public Transition Transition
        {
            get => (Transition)GetValue(TransitionProperty);
            set => SetValue(TransitionProperty, value);
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            var transition = Transition;
            if (transition != null && oldContent != null && newContent != null)
            {
                BeginAnimation(OpacityProperty, new DoubleAnimation(0.0, 1.0, transition.Duration));
            }
        }
    }

    public class Slideshow : TransitionElement
    {
    }
}

// The app imports this namespace without using a type from it; the marker only lets it exist.
namespace Transitionals.Core
{
    internal static class NamespaceMarker
    {
    }
}
