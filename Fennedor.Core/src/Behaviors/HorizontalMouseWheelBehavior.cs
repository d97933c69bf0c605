/*
 * Turns Win32 horizontal wheel messages received by a window into WPF routed events. Once the
 * attached window has loaded, a hook on its HwndSource watches its messages. For each
 * WM_MOUSEHWHEEL message, the signed delta is read from the high word of wParam and raised on the
 * UIElement under the mouse: first as a tunnelling preview event, then as a bubbling event unless
 * the preview was handled. The hook is removed when the window unloads, and the static Add/Remove
 * methods attach handlers to either event.
 */
using Microsoft.Xaml.Behaviors;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Fennedor.Behaviors
{
	/// <summary>
	/// Mouse event arguments carrying the signed horizontal delta; one instance serves both the
	/// preview and the bubbling pass.
	/// </summary>
	public class MouseHorizontalWheelEventArgs : MouseEventArgs
	{
		public int HorizontalDelta { get; }

		public MouseHorizontalWheelEventArgs(MouseDevice mouse, int timestamp, int horizontalDelta)
			: base(mouse, timestamp)
		{
			HorizontalDelta = horizontalDelta;
		}

		/// <summary>
		/// Routed event dispatch calls this to invoke each handler through its typed delegate; a
		/// handler of another delegate type would fail the cast.
		/// </summary>
		protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
		{
			((MouseHorizontalWheelEventHandler)genericHandler).Invoke(genericTarget, this);
		}
	}

	public class HorizontalMouseWheelBehavior : Behavior<Window>
	{
		public static readonly RoutedEvent MouseHorizontalWheelEvent = EventManager.RegisterRoutedEvent(
			"MouseHorizontalWheel",
			RoutingStrategy.Bubble,
			typeof(MouseHorizontalWheelEventHandler),
			typeof(HorizontalMouseWheelBehavior));

		public static readonly RoutedEvent PreviewMouseHorizontalWheelEvent = EventManager.RegisterRoutedEvent(
			"PreviewMouseHorizontalWheel",
			RoutingStrategy.Tunnel,
			typeof(MouseHorizontalWheelEventHandler),
			typeof(HorizontalMouseWheelBehavior));

		protected override void OnAttached()
		{
			// Hooking is deferred to Loaded, when the window's native handle exists; before the
			// window is shown WindowInteropHelper.Handle is still zero.
			base.AssociatedObject.Loaded += AssociatedObject_Loaded;
			base.AssociatedObject.Unloaded += AssociatedObject_Unloaded;

			base.OnAttached();
		}

		protected override void OnDetaching()
		{
			base.OnDetaching();
			base.AssociatedObject.Loaded -= AssociatedObject_Loaded;
			base.AssociatedObject.Unloaded -= AssociatedObject_Unloaded;
		}

		private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
		{
			HookWindow();
		}

		private void AssociatedObject_Unloaded(object sender, RoutedEventArgs e)
		{
			UnhookWindow();
		}

		void HookWindow()
		{
			IntPtr handle = new WindowInteropHelper(base.AssociatedObject).Handle;
			// A zero handle means no native window yet, so no hook is installed.
			if (handle == IntPtr.Zero) return;

			var src = HwndSource.FromHwnd(handle);
			if (src != null)
				src.AddHook(WinProcHook);
		}

		void UnhookWindow()
		{
			IntPtr handle = new WindowInteropHelper(base.AssociatedObject).Handle;
			if (handle == IntPtr.Zero) return;

			var src = HwndSource.FromHwnd(handle);
			if (src != null)
				src.RemoveHook(WinProcHook);
		}

		IntPtr WinProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (msg == (int)WindowsMessages.WM_MOUSEHWHEEL)
			{
				// Example: a high word of 0x0078 gives 120, while 0xFF88 gives -120 because HIWORD
				// sign-extends through short.
				int tilt = HIWORD(wParam);
				OnMouseTilt(tilt);
				return (IntPtr)1;
			}

			return IntPtr.Zero;
		}

		/// <summary>
		/// Extract the high word from a single argument
		/// </summary>
		static int HIWORD(IntPtr ptr)
		{
			// in C:
			// #define HIWORD(l)				((WORD)(((DWORD)(l) >> 16) & 0xFFFF))
			return (short)((ptr.ToInt64() >> 16) & 0xFFFF);
		}

		private void OnMouseTilt(int tilt)
		{
			// A zero delta raises nothing.
			if (tilt == 0)
			{
				return;
			}

			var element = Mouse.DirectlyOver;
			if (element == null)
			{
				return;
			}

			// Mouse.DirectlyOver can be an input element that is not a UIElement; its nearest
			// UIElement ancestor receives the event instead, or nothing is raised if none exists.
			if (!(element is UIElement))
			{
				// In order to use this you HAVE to call FindAncestor
				// on the DependencyObject which will work for non-controls
				// like HelixViewport3D.
				element = FindAncestor<UIElement>(element as DependencyObject);
			}

			if (element == null)
			{
				return;
			}

			var args = new MouseHorizontalWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, tilt)
			{
				RoutedEvent = PreviewMouseHorizontalWheelEvent
			};

			element.RaiseEvent(args);

			// A preview handler that sets Handled suppresses the bubbling event entirely.
			if (args.Handled)
			{
				return;
			}

			// The same args object is reused, so Handled is still false and both passes see one
			// delta.
			args.RoutedEvent = MouseHorizontalWheelEvent;
			element.RaiseEvent(args);
		}

		public static void AddMouseHorizontalWheelHandler(DependencyObject d, MouseHorizontalWheelEventHandler handler)
		{
			// Targets that are not UIElements are ignored, so nothing is registered on them.
			if (d is UIElement uie)
			{
				uie.AddHandler(MouseHorizontalWheelEvent, handler);
			}
		}

		public static void RemoveMouseHorizontalWheelHandler(DependencyObject d, MouseHorizontalWheelEventHandler handler)
		{
			if (d is UIElement uie)
			{
				uie.RemoveHandler(MouseHorizontalWheelEvent, handler);
			}
		}

		public static void AddPreviewMouseHorizontalWheelHandler(DependencyObject d, MouseHorizontalWheelEventHandler handler)
		{
			if (d is UIElement uie)
			{
				uie.AddHandler(PreviewMouseHorizontalWheelEvent, handler);
			}
		}

		public static void RemovePreviewMouseHorizontalWheelHandler(DependencyObject d, MouseHorizontalWheelEventHandler handler)
		{
			if (d is UIElement uie)
			{
				uie.RemoveHandler(PreviewMouseHorizontalWheelEvent, handler);
			}
		}

		/// <summary>
		/// find ancestor typed of visual child. 
		/// </summary>
		/// <typeparam name="T">typeof parent element</typeparam>
		/// <param name="current">DependencyObject current</param>
		/// <returns>parent object of type T or null</returns>
		private static T FindAncestor<T>(DependencyObject current)
			where T : DependencyObject
		{
			// The search starts at the parent, so current itself is never returned; null results
			// when the root is reached without a match.
			current = GetVisualOrLogicalParent(current);

			while (current != null)
			{
				if (current is T)
					return (T)current;
				current = GetVisualOrLogicalParent(current);
			}
			return null;
		}

		/// <summary>
		/// This method is an alternative to WPF's
		/// <see cref="VisualTreeHelper.GetParent"/> method, which also
		/// supports content elements. Keep in mind that for content elements,
		/// this method falls back to the logical tree of the element.
		/// </summary>
		/// <param name="obj"> DependencyObject current</param>
		/// <returns> parent </returns>
		private static DependencyObject GetVisualOrLogicalParent(DependencyObject obj)
		{
			// Visual and Visual3D use the visual tree; other objects fall back to their logical
			// parent.
			if (obj is Visual || obj is Visual3D)
				return VisualTreeHelper.GetParent(obj);
			return LogicalTreeHelper.GetParent(obj);
		}
	}
}
