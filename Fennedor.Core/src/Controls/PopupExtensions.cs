/*
 * Adds an attached placement mode to WPF popups: setting it to any value other than None switches
 * the popup to custom placement and installs a callback built by GetCustomPlacementFunction. When
 * WPF invokes that callback, it places the popup relative to its target for the chosen mode. It
 * then converts the position to screen coordinates and clamps it, first inside the owning window's
 * client area and then inside the working area of that window's screen. Finally it converts the
 * position back to an offset from the target. If the target, window or handle cannot be resolved,
 * the callback returns a single placement at offset (0, 0).
 */
#define TRACE

#region Using Directives

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using JetBrains.Annotations;

using Native = Fennedor.Native;

#endregion

namespace Fennedor.Controls;

/// <summary>
///   Provides extension methods for the <see cref="Popup"/> control.
/// </summary>
public static class PopupExtensions
{
	/// <summary>
	///   Identifies the <see cref="GetCustomPlacementMode"/>,
	///   and <see cref="SetCustomPlacementMode"/> attached properties.
	/// </summary>
	/// <remarks>
	///   Identifies the <paramref name="CustomPlacementModeProperty"/>
	///   dependency property.
	/// </remarks>
	public static readonly DependencyProperty CustomPlacementModeProperty =
		DependencyProperty.RegisterAttached("CustomPlacementMode",
											typeof(CustomPlacementMode),
											typeof(PopupExtensions),
											new PropertyMetadata(CustomPlacementMode.None,
																 OnCustomPlacementModeChanged));

	#region Attached properties

	/// <summary>
	///   Gets the value of the <see cref="CustomPlacementModeProperty"/> attached
	///   property for a specified <see cref="Popup"/>.
	/// </summary>
	/// <param name="obj">
	///   The <see cref="Popup"/>.
	/// </param>
	[AttachedPropertyBrowsableForType(typeof(Popup))]
	public static CustomPlacementMode GetCustomPlacementMode(DependencyObject obj)
	{
		return (CustomPlacementMode)obj.GetValue(CustomPlacementModeProperty);
	}

	/// <summary>
	///   Sets the value of the <see cref="CustomPlacementModeProperty"/> attached
	///   property to a specified <see cref="Popup"/>.
	/// </summary>
	/// <param name="obj">
	///   The <see cref="Popup"/>.
	/// </param>
	/// <param name="value">
	///   The <see cref="CustomPlacementMode"/> value.
	/// </param>
	[AttachedPropertyBrowsableForType(typeof(Popup))]
	public static void SetCustomPlacementMode(this DependencyObject obj, CustomPlacementMode value)
	{
		obj.SetValue(CustomPlacementModeProperty, value);
	}

	private static void OnCustomPlacementModeChanged([NotNull] DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		// Objects that are not popups are ignored, so the property has no effect on them.
		if (d is Popup p)
		{
			CustomPlacementMode mode;

			if (e.NewValue is CustomPlacementMode value1)
			{
				mode = value1;

				// Setting the value back to None leaves the popup's current Placement and callback
				// unchanged.
				if (mode != CustomPlacementMode.None)
				{
					p.Placement = PlacementMode.Custom;
					p.CustomPopupPlacementCallback = GetCustomPlacementFunction(p, mode);
				}
			}
		}
	}


	#endregion

	/// <summary>
	/// Returns false, leaving rect at its default, when the handle is zero or any Win32 call fails.
	/// GetClientRect gives a rectangle whose origin is the client origin, so mapping (0, 0) and
	/// (Right, Bottom) through ClientToScreen yields the client area in screen pixels.
	/// </summary>
	private static bool GetClientRectToScreen(in IntPtr hWnd, out Native.User32.RECT rect)
	{
		rect = new Native.User32.RECT();

		if (hWnd == IntPtr.Zero)
			return false;

		if (!Native.User32.GetClientRect(hWnd, out var clientRect))
			return false;

		var topLeft = new Native.User32.POINT(0, 0);

		if (!Native.User32.ClientToScreen(hWnd, ref topLeft))
			return false;

		var bottomRight = new Native.User32.POINT(clientRect.Right, clientRect.Bottom);

		if (!Native.User32.ClientToScreen(hWnd, ref bottomRight))
			return false;

		rect = new Native.User32.RECT
		{
			Left   = topLeft.X,
			Top    = topLeft.Y,
			Right  = bottomRight.X,
			Bottom = bottomRight.Y
		};
		return true;
	}

	[JetBrains.Annotations.NotNull]

	public static CustomPopupPlacementCallback GetCustomPlacementFunction([JetBrains.Annotations.NotNull] Popup popup, CustomPlacementMode customPlacement)
	{
		// The local function captures popup and customPlacement, so PlacementTarget is read each
		// time WPF asks for a placement rather than when the callback is created.
		CustomPopupPlacement[] Callback(Size popupSize, Size targetSize, Point offset)
		{
			var emptyResult = new[]
							  {
								  new CustomPopupPlacement
								  {
									  Point = new Point(0, 0)
								  }
							  };
			var targetElement = popup.PlacementTarget as FrameworkElement;

			if (targetElement is null)
				return emptyResult;


			Point containerPoint;

			// The result is an offset from the target's top-left corner. For example, with Top, a
			// 100-wide target and a 60x40 popup give (20, -40), which centres the popup directly
			// above the target. Any mode outside these four throws when the callback runs, not
			// when it is built.
			containerPoint = customPlacement switch
			{
				CustomPlacementMode.Top      => new Point((targetSize.Width - popupSize.Width) / 2, -popupSize.Height
						 ),
				CustomPlacementMode.TopLeft  => new Point(0,                                        -popupSize.Height
						 ),
				CustomPlacementMode.TopRight => new Point(targetSize.Width - popupSize.Width,       -popupSize.Height
						 ),
				CustomPlacementMode.RightTop => new Point(targetSize.Width, 0),
				_                            => throw new ArgumentOutOfRangeException(nameof(customPlacement))
			};

			var window = Window.GetWindow(targetElement);

			if (window is null)
				return emptyResult;

			var hwndSource   = PresentationSource.FromVisual(window) as System.Windows.Interop.HwndSource;
			var windowHandle = hwndSource?.Handle ?? IntPtr.Zero;

			if (windowHandle == IntPtr.Zero || !GetClientRectToScreen(windowHandle, out var clientRect))
				return emptyResult;

			var screenRect = (Rect)clientRect;

			var screenPoint = targetElement.PointToScreen(new Point(0f, 0));
			var target      = screenPoint + (Vector)containerPoint;

			// If the popup is wider than the client area, it is centred on that area. Otherwise it
			// is clamped: with Left 0, Right 800, width 200 and target.X 700, the result is
			// min(700, 600) = 600.
			var xPos = popupSize.Width > screenRect.Width
						   ? screenRect.X + (screenRect.Width  - popupSize.Width)  / 2
						   : Math.Max(Math.Min(target.X, screenRect.Right  - popupSize.Width), screenRect.Left);

			var yPos = popupSize.Height > screenRect.Height
						   ? screenRect.Y + (screenRect.Height - popupSize.Height) / 2
						   : Math.Max(Math.Min(target.Y, screenRect.Bottom - popupSize.Height), screenRect.Top);

			var currentScreen = Fennedor.Helpers.Screen.FromHandle(windowHandle);

			// This second clamp keeps the popup inside the usable area of the window's screen even
			// when the window itself extends past that area.
			xPos = Math.Max(Math.Min(xPos, currentScreen.WorkingArea.Right - popupSize.Width),   currentScreen.WorkingArea.Left);
			yPos = Math.Max(Math.Min(yPos, currentScreen.WorkingArea.Bottom - popupSize.Height), currentScreen.WorkingArea.Top);

			// CustomPopupPlacement.Point is relative to the target, so the target's screen origin
			// is subtracted back out.
			var x = xPos - screenPoint.X;
			var y = yPos - screenPoint.Y;

			return new[]
				   {
					   new CustomPopupPlacement
					   {
						   Point = new Point(x, y)
					   }
				   };
		}

		return Callback;
	}
}
