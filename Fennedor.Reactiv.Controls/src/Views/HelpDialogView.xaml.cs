/*
 * Shows help content as a ReactiveUI view that scrolls by mouse dragging, with inertia after
 * release. Mouse down stops any running glide and records the pointer; each move scrolls by the
 * pointer's vertical change and keeps that change as the velocity. Mouse up hooks UpdateVelocity
 * to every rendered frame, scrolling by a decaying velocity until it falls below one pixel.
 * Reaching the end of the content while scrolling down sets ButtonsEnabled on the view model.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for HelpDialogView.xaml
    /// </summary>
    public partial class HelpDialogView : UserControl, IViewFor<HelpDialogViewModel>
    {
        #region DepencyProperties

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(HelpDialogViewModel), typeof(HelpDialogView));

        #endregion DepencyProperties

        #region Properties

        public HelpDialogViewModel ViewModel
        {
            get => (HelpDialogViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Uses direct casts, so assigning an object of another type through IViewFor throws
        /// InvalidCastException rather than clearing the view model.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (HelpDialogViewModel)value;
        }

        #endregion Properties

        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public HelpDialogView()
        {
            InitializeComponent();
            disposables.Add(this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext));
            this.WhenActivated(waDisposables =>
            {
                Disposable.Create(() => Dispose()).DisposeWith(waDisposables);
            }).DisposeWith(disposables);
        }

        // Scroll Panel stuff to click and drag multi-touch scroll

        private bool MDown = false;
        /// <summary>
        /// lastMPos is the pointer at the previous event in this control's coordinates, velocity
        /// the last per-event vertical movement in pixels, and drag the factor applied to velocity
        /// on each frame of the glide.
        /// </summary>
        private Point lastMPos;
        private double velocity = 0;
        private readonly double drag = 0.98;

        private void TextSection_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Removing the handler stops a glide still in progress; removing a handler that was
            // never added has no effect.
            CompositionTarget.Rendering -= UpdateVelocity;
            velocity = 0;
            MDown = true;
            lastMPos = e.GetPosition(this);
        }

        private void TextSection_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (MDown)
            {
                Point currentMPos = e.GetPosition(this);
                // Positions are relative to the UserControl, not the scrolled content, so the
                // delta is the pointer's own movement; subtracting it makes content follow the
                // pointer, so dragging down 10 pixels lowers the offset by 10.
                Vector mDelta = currentMPos - lastMPos;
                velocity = mDelta.Y;
                Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset - mDelta.Y);

                lastMPos = currentMPos;
            }
        }

        private void TextSection_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            MDown = false;
            // Starts the glide with the velocity of the last move event; a release without moving
            // starts at 0 and stops on the first frame.
            CompositionTarget.Rendering += UpdateVelocity;
        }

        private void ContentPresenter_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only downward scrolls are checked, and ButtonsEnabled is never reset here, so once
            // the end is reached the buttons stay on. Example: extent 1000, viewport 400, offset
            // 599.5 leave 0.5, under 1.
            if (e.VerticalChange > 0)
            {
                // The buttons turn on once the viewport's bottom edge is within a pixel of the end
                // of the content.
                if (e.ExtentHeight - (e.VerticalOffset + e.ViewportHeight) < 1.0)
                {
                    ViewModel.ButtonsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Example: a release velocity of 20 shrinks 2% per frame and drops below 1 on frame 149,
        /// scrolling about 930 pixels in all; the frame that unsubscribes still applies its scroll.
        /// </summary>
        private void UpdateVelocity(object sender, EventArgs e)
        {
            velocity *= drag;
            if (Math.Abs(velocity) < 1.0) CompositionTarget.Rendering -= UpdateVelocity;
            Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset - velocity);
        }

        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Disposes disposables once, on the first call with disposing true; later calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Support
    }
}
