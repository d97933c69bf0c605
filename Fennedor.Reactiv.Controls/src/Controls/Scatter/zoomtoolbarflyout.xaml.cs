/*
 * Wires the zoom flyout's slider and its zoom in, zoom out and reset buttons for touch and mouse
 * use. OnApplyTemplate attaches the handlers and stores a matching detach action for each group in
 * a CompositeDisposable. Unloaded disposes that store, which detaches everything, and Loaded
 * reattaches once the store has been disposed. While the slider is pressed or dragged, two flags
 * stay true: BypassManip on the nearest ScribbleSheet ancestor, and IsUsingZoomSlider on a
 * MediaItemViewModel data context. On release, BypassManip is cleared at once. IsUsingZoomSlider
 * stays true for another 200 ms.
 */
using Fennedor.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Views;
using System.Reactive.Disposables;

namespace Fennedor.Reactiv.Controls.Scatter
{
	/// <summary>
	/// Interaction logic for ZoomToolbarFlyout.xaml
	/// </summary>
	public partial class ZoomToolbarFlyout : UserControl
	{
		private Track track;
		/// <summary>
		/// A disposed CompositeDisposable disposes anything added to it straight away. That is why
		/// OnApplyTemplate replaces it before adding new detach actions.
		/// </summary>
		private CompositeDisposable disposables = new CompositeDisposable();
		public ZoomToolbarFlyout()
		{
			InitializeComponent();
			// Loaded only reattaches after Unloaded has disposed the store, so the first load does
			// not attach the handlers twice.
			Loaded += ZoomToolbarFlyout_Loaded;
			Unloaded += ZoomToolbarFlyout_Unloaded;
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			if (disposables == null || disposables.IsDisposed)
			{
				disposables = new CompositeDisposable();
			}

			// ZoomSlider Manipulation Control

			Slider.ApplyTemplate();

			// Applying the slider's template first makes PART_Track findable. If the template has
			// no such part, only the buttons and slider handlers below are wired.
			track = Slider.Template.FindName("PART_Track", Slider) as Track;

			if (track != null)
			{
				track.IncreaseRepeatButton.TouchDown += ButtonBase_TouchDown;
				track.IncreaseRepeatButton.TouchUp += ButtonBase_TouchUp;
				track.DecreaseRepeatButton.TouchDown += ButtonBase_TouchDown;
				track.DecreaseRepeatButton.TouchUp += ButtonBase_TouchUp;

				// The thumb is held in a local so that the detach action unsubscribes the same
				// thumb instance.
				var thumb = track.Thumb;

				// this seems to be necessary to capture thumb drags in a touch only app
				thumb.TouchDown += Thumb_TouchDown;
				thumb.TouchUp += Thumb_TouchUp;


				// The detach action is added to the store; disposing the store runs it.
				Disposable
					.Create(() =>
					{
						track.IncreaseRepeatButton.TouchDown -= ButtonBase_TouchDown;
						track.IncreaseRepeatButton.TouchUp -= ButtonBase_TouchUp;
						track.DecreaseRepeatButton.TouchDown -= ButtonBase_TouchDown;
						track.DecreaseRepeatButton.TouchUp -= ButtonBase_TouchUp;

						thumb.TouchDown -= Thumb_TouchDown;
						thumb.TouchUp -= Thumb_TouchUp;
					}).DisposeWith(disposables);
			}

			ZoomIn.TouchDown += ButtonBase_TouchDown;
			ZoomIn.TouchUp += ButtonBase_TouchUp;
			ZoomOut.TouchDown += ButtonBase_TouchDown;
			ZoomOut.TouchUp += ButtonBase_TouchUp;
			Reset.TouchDown += ButtonBase_TouchDown;
			Reset.TouchUp += ButtonBase_TouchUp;

			Disposable
				.Create(() =>
				{
					ZoomIn.TouchDown -= ButtonBase_TouchDown;
					ZoomIn.TouchUp -= ButtonBase_TouchUp;
					ZoomOut.TouchDown -= ButtonBase_TouchDown;
					ZoomOut.TouchUp -= ButtonBase_TouchUp;
					Reset.TouchDown -= ButtonBase_TouchDown;
					Reset.TouchUp -= ButtonBase_TouchUp;
				}).DisposeWith(disposables);

			// Passing true registers the handlers for events already marked handled too. Without
			// it, presses and moves consumed inside the slider, for example by the thumb or track,
			// would never set the flags.
			Slider.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(Slider_PreviewMouseDown), true);
			Slider.AddHandler(UIElement.PreviewMouseUpEvent, new MouseButtonEventHandler(Slider_PreviewMouseUp), true);
			Slider.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(Slider_PreviewMouseMove), true);
			Slider.AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(Slider_PreviewMouseWheel), true);
			Slider.AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(Slider_PreviewTouchDown), true);
			Slider.AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(Slider_PreviewTouchUp), true);
			Slider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(Slider_DragStarted), true);
			Slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(Slider_DragCompleted), true);

			Disposable
				.Create(() =>
				{
					// A new delegate over the same method and target compares equal to the one
					// added, so RemoveHandler still finds the registration.
					Slider.RemoveHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(Slider_PreviewMouseDown));
					Slider.RemoveHandler(UIElement.PreviewMouseUpEvent, new MouseButtonEventHandler(Slider_PreviewMouseUp));
					Slider.RemoveHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(Slider_PreviewMouseMove));
					Slider.RemoveHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(Slider_PreviewMouseWheel));
					Slider.RemoveHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(Slider_PreviewTouchDown));
					Slider.RemoveHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(Slider_PreviewTouchUp));
					Slider.RemoveHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(Slider_DragStarted));
					Slider.RemoveHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(Slider_DragCompleted));
				}).DisposeWith(disposables);

		}

		private void Slider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// disable mouse wheel from doing anything
			e.Handled = true;
		}

		private void Slider_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			// will enable manipulations when the mouse is being dragged but not when the slider has been moved gradually -- don't care
			// really should double check to see if the thumb has been moved or not but no easy way to do that that comes to mind

			if (Mouse.LeftButton == MouseButtonState.Pressed)
			{
				// Any mouse move with the left button held counts as slider use, even if the thumb
				// did not move.
				SetBypassManip(true);
			}
		}

		private void Slider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			SetBypassManip(false);
			// The bypass ends immediately, but the zoom-slider flag is only cleared after the
			// timer runs.
			SetIsUsingZoomSliderForAFewFrames();
		}

		private void Slider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// need to set to true to make sure that drag will be captured
			SetBypassManip(true);
			SetIsUsingZoomSlider(true);
		}

		private void Slider_DragStarted(object sender, DragStartedEventArgs e)
		{
			SetBypassManip(true);
			SetIsUsingZoomSlider(true);
		}

		private void Slider_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			SetBypassManip(false);
			SetIsUsingZoomSliderForAFewFrames();
		}

		/// <summary>
		/// Searches the visual tree upward from this control. If no ScribbleSheet ancestor exists,
		/// the call does nothing.
		/// </summary>
		void SetBypassManip(bool enable)
		{
			var parent = FindAncestor<ScribbleSheet>(this);

			if (parent != null)
			{
				parent.BypassManip = enable;
			}
		}

		private void Slider_PreviewTouchDown(object sender, TouchEventArgs e)
		{
			// need to set to true to make sure that drag will be captured
			SetBypassManip(true);
			SetIsUsingZoomSlider(true);
		}

		private void Slider_PreviewTouchUp(object sender, TouchEventArgs e)
		{
			SetBypassManip(false);
			SetIsUsingZoomSliderForAFewFrames();
		}

		void SetIsUsingZoomSlider(bool value)
		{
			// If the data context is not a MediaItemViewModel, the flag is simply not set.
			var vm = this.DataContext as MediaItemViewModel;

			if (vm != null)
			{
				vm.IsUsingZoomSlider = value;
			}
		}
		/// <summary>
		/// Allows enough frames to pass to make sure that Arrows don't draw with the image off their start points.
		/// </summary>
		void SetIsUsingZoomSliderForAFewFrames()
		{
			var vm = DataContext as MediaItemViewModel;

			if (vm != null)
			{
				vm.IsUsingZoomSlider = true;

				// Example: the slider is released at t=0, so IsUsingZoomSlider becomes true; at
				// about t=200 ms the tick sets it back to false.
				var timer = new System.Windows.Threading.DispatcherTimer()
				{
					Interval = TimeSpan.FromMilliseconds(200)
				};

				EventHandler onTick = null;

				// The handler stops the timer and unsubscribes itself, so each timer fires once
				// and keeps no reference to the view model afterwards.
				onTick = (s, e) =>
				{
					(s as System.Windows.Threading.DispatcherTimer).Stop();
					(s as System.Windows.Threading.DispatcherTimer).Tick -= onTick;
					vm.IsUsingZoomSlider = false;
				};

				timer.Tick += onTick;
				timer.Start();
			}
		}

		/// <summary>
		/// The check starts with current itself, so the control can match its own type. It returns
		/// null when the root is reached without a match.
		/// </summary>
		static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
		{
			while (current != null)
			{
				T result = current as T;

				if (result != null)
				{
					return result;
				}

				current = VisualTreeHelper.GetParent(current);
			}

			return default(T);
		}


		private void ButtonBase_TouchUp(object sender, TouchEventArgs e)
		{
			// Touch events from a MouseTouchDevice are left to normal handling; only other touch
			// devices are captured and released here.
			if (e.Device is MouseTouchDevice)
				return;

			var button = sender as ButtonBase;

			if (button != null)
			{
				button.ReleaseTouchCapture(e.TouchDevice);
				e.Handled = true;
			}
		}

		private void ButtonBase_TouchDown(object sender, TouchEventArgs e)
		{
			if (e.Device is MouseTouchDevice)
				return;

			var button = sender as ButtonBase;

			if (button != null)
			{
				// Capturing the touch device sends its TouchUp to this same button even if the
				// finger slides off. Marking the event handled keeps it from reaching ancestors as
				// unhandled.
				e.TouchDevice.Capture(button);
				e.Handled = true;
			}
		}

		/// <summary>
		/// Back to no zoom. SetCurrentValue keeps the slider's binding to the item's ZoomSliderValue.
		/// </summary>
		private void Reset_Click(object sender, RoutedEventArgs e)
		{
			Slider.SetCurrentValue(RangeBase.ValueProperty, 1.0);
		}

		private void ZoomToolbarFlyout_Loaded(object sender, RoutedEventArgs e)
		{
			if (disposables.IsDisposed)
			{
				OnApplyTemplate();
			}
		}

		private void ZoomToolbarFlyout_Unloaded(object sender, RoutedEventArgs e)
		{
			// Disposing runs every stored detach action and marks the store disposed, which Loaded
			// checks later.
			disposables.Dispose();
		}

		private void Thumb_TouchDown(object sender, TouchEventArgs e)
		{
			if (e.Device is MouseTouchDevice)
				return;

			var thumb = sender as Thumb;

			if (thumb != null)
			{
				// Capture keeps the thumb receiving the touch while it is dragged, and the
				// matching TouchUp releases it.
				e.TouchDevice.Capture(thumb);
				e.Handled = true;
			}
		}

		private void Thumb_TouchUp(object sender, TouchEventArgs e)
		{
			if (e.Device is MouseTouchDevice)
				return;

			var thumb = sender as Thumb;

			if (thumb != null)
			{
				thumb.ReleaseTouchCapture(e.TouchDevice);
				e.Handled = true;
			}
		}
	}
}
