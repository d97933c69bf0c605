/*
 * Hosts a view model's content in a dialog window, shown modal or modeless, and returns a result
 * value through DialogResultEx. When the native window is created, it reads placement settings
 * from the WindowHostViewModel data context to size and center the window, hide caption buttons
 * and, when required, install a message hook that blocks maximizing. Closing and closed events are
 * passed to the hosted view model when it implements the matching interfaces. The closed handler
 * records the window's last screen rectangle before setting IsClosed. FocusToControl defers moving
 * focus into the hosted content until the dispatcher reaches background priority.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ControlzEx.Theming;
using Fennedor.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using Fennedor.Controls;
using Fennedor.Core;
using Fennedor.Helpers;
using Fennedor.Interfaces;
using Fennedor.Services;
using NLog;
using Splat;

namespace Fennedor.Views;

public partial class WindowHostView : Window
{
	/// <summary>
	/// The default is null, and the callback runs only when the value actually changes, so
	/// assigning null while the value is still null does not close the window.
	/// </summary>
	public static readonly DependencyProperty DialogResultExProperty = DependencyProperty.Register("DialogResultEx", typeof(object), typeof(WindowHostView), new PropertyMetadata(null, OnDialogResultExChanged));

	private static readonly DependencyPropertyKey IsModalPropertyKey = DependencyProperty.RegisterReadOnly("IsModal", typeof(bool), typeof(WindowHostView), new PropertyMetadata(false));

	public static readonly DependencyProperty IsModalProperty = WindowHostView.IsModalPropertyKey.DependencyProperty;

	private static readonly DependencyPropertyKey IsClosedPropertyKey = DependencyProperty.RegisterReadOnly("IsClosed", typeof(bool), typeof(WindowHostView), new PropertyMetadata(false));

	public static readonly DependencyProperty IsClosedProperty = WindowHostView.IsClosedPropertyKey.DependencyProperty;

	private const double WINDOW_RESCALE = 1.0;

	public object DialogResultEx
	{
		get
		{
			return GetValue(DialogResultExProperty);
		}
		set
		{
			SetValue(DialogResultExProperty, value);
		}
	}

	private static void OnDialogResultExChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		WindowHostView windowHostView = (WindowHostView)d;
		// Any change of the value closes the window. A modal window closes by setting DialogResult, which
		// ends ShowDialog; a modeless window closes directly. Setting the value after the window
		// has closed is not guarded here.
		if (windowHostView.IsModal)
		{
			windowHostView.DialogResult = true;
		}
		else
		{
			windowHostView.Close();
		}
	}

	public bool IsModal
	{
		get
		{
			return (bool)GetValue(WindowHostView.IsModalProperty);
		}
		internal set
		{
			SetValue(WindowHostView.IsModalPropertyKey, value);
		}
	}

	public bool IsClosed
	{
		get
		{
			return (bool)GetValue(WindowHostView.IsClosedProperty);
		}
		private set
		{
			SetValue(WindowHostView.IsClosedPropertyKey, value);
		}
	}

	public WindowHostView()
	{
		InitializeComponent();
	}

	protected override void OnStateChanged(EventArgs e)
	{
		base.OnStateChanged(e);
		// Minimizing this window also minimizes the application's main window, so a dialog is
		// never left minimized on its own.
		if (base.WindowState == WindowState.Minimized)
		{
			System.Windows.Application.Current.MainWindow.WindowState = WindowState.Minimized;
		}
	}

	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);
		// All settings below depend on the data context being a WindowHostViewModel by the time
		// the native window exists; otherwise none of them are applied.
		WindowHostViewModel windowHostViewModel = DataContext as WindowHostViewModel;
		if (windowHostViewModel == null)
		{
			return;
		}
		if (windowHostViewModel.Settings.MultiMonitorCenterOnOwner)
		{
			CenterOwnerWithPositioning();
		}
		if (!windowHostViewModel.Settings.ShowMinButton)
		{
			this.HideMinimizeButton();
		}
		bool disableDoubleClickMaximize = windowHostViewModel.Settings.DisableTitleBarDoubleClickMaximize;
		// Owned windows can also have double-click maximize disabled through an optional service,
		// even when their own settings allow it.
		if (!disableDoubleClickMaximize && Owner != null)
		{
			IWindowHostInteractionSettings service = Locator.Current.GetService<IWindowHostInteractionSettings>();
			if (service != null && service.DisableTitleBarDoubleClickMaximizeOnOwnedWindows)
			{
				disableDoubleClickMaximize = true;
			}
		}
		if (!windowHostViewModel.Settings.ShowMaxRestoreButton || disableDoubleClickMaximize)
		{
			WindowButtons.SetShowMaximizeRestore(this, value: false);
		}
		// The hook can only be attached here, after the window handle exists.
		if (disableDoubleClickMaximize)
		{
			(PresentationSource.FromVisual(this) as HwndSource)?.AddHook(WindowHostView_WndProc);
		}
	}

	private nint WindowHostView_WndProc(nint hwnd, int msg, IntPtr wParam, nint lParam, ref bool handled)
	{
		// Marks two specific message and parameter combinations as handled so the default window
		// procedure does not act on them. The 0xFFF0 mask drops the low four bits of wParam before
		// the comparison. Any other message leaves handled false and passes through.
		if (msg == 163 && wParam.ToInt32() == 2)
		{
			handled = true;
			return IntPtr.Zero;
		}
		if (msg == 274 && (wParam.ToInt32() & 0xFFF0) == 61488)
		{
			handled = true;
			return IntPtr.Zero;
		}
		return IntPtr.Zero;
	}

	/// <summary>
	/// For a reference TResult, the stored value is cast directly, so null comes back as null. For
	/// a value type, null yields default, while a boxed value of a different type throws on the
	/// cast.
	/// </summary>
	public TResult GetResult<TResult>()
	{
		object dialogResultEx = DialogResultEx;
		if (typeof(TResult).IsClass || !(dialogResultEx is null))
		{
			return (TResult)dialogResultEx;
		}
		return default;
	}

	/// <summary>
	/// GetResultOrDefault&lt;int&gt;(5) with no result returns 5.
	/// GetResultOrDefault&lt;string&gt;("x") returns null instead, because a reference type skips
	/// the fallback.
	/// </summary>
	public TResult GetResultOrDefault<TResult>(TResult dResult)
	{
		object dialogResultEx = DialogResultEx;
		if (typeof(TResult).IsClass || !(dialogResultEx is null))
		{
			return (TResult)dialogResultEx;
		}
		return dResult;
	}

	private void WindowHostView_Loaded(object sender, RoutedEventArgs e)
	{
		MouseTouchDevice.RegisterEvents(this);
		RescaleBasedOnDpi();
	}

	protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
	{
		base.OnDpiChanged(oldDpi, newDpi);
	}

	private void RescaleBasedOnDpi()
	{
		// Runs on Loaded, so the grid and the dialog host are both rescaled against the same UI
		// scale and bounds.
		double uIScale = Locator.Current.GetService<IUIScaler>().UIScale;
		Fennedor.Helpers.Screen.RescaleAfterWinowsDPIChange(Grid, uIScale, 2953.846153846154, 1661.5384615384614);
		Fennedor.Helpers.Screen.RescaleAfterWinowsDPIChange(DialogHost, uIScale, 2953.846153846154, 1661.5384615384614);
	}

	private void WindowHostView_Closing(object sender, CancelEventArgs e)
	{
		if (!(DataContext is WindowHostViewModel windowHostViewModel))
		{
			return;
		}
		if (windowHostViewModel.ViewModel is IWindowHostClosing windowHostClosing)
		{
			// The hosted view model can veto the close by returning false from Closing.
			e.Cancel = !windowHostClosing.Closing();
		}
	}

	private void WindowHostView_Closed(object sender, EventArgs e)
	{
		try
		{
			// The catch below swallows any failure of the conversion to screen coordinates, so a
			// failure there never stops the notification or the IsClosed update. Max(1.0, ...)
			// keeps the rectangle at least one unit wide and high.
			System.Windows.Point topLeft = PointToScreen(new System.Windows.Point(0.0, 0.0));
			System.Windows.Point bottomRight = PointToScreen(new System.Windows.Point(System.Math.Max(1.0, base.ActualWidth), System.Math.Max(1.0, base.ActualHeight)));
			UiPlacement.SetLastDialogRectScreen(new Rect(topLeft, bottomRight));
		}
		catch
		{
		}
		if (DataContext is WindowHostViewModel windowHostViewModel && windowHostViewModel.ViewModel is IWindowHostClosed windowHostClosed)
		{
			windowHostClosed.Closed();
		}
		// Set last, so observers of IsClosed see it only after the hosted view model has been
		// notified.
		IsClosed = true;
	}

	private void MetroWindow_PreviewMouseUp(object sender, MouseButtonEventArgs e)
	{
	}

	public void FocusToControl(string controlName)
	{
		// Background priority lets pending layout finish first, so the visibility checks in
		// FocusPopup see the current tree.
		Dispatcher?.BeginInvoke(DispatcherPriority.Background, (Action)delegate
		{
			CommandManager.InvalidateRequerySuggested();
			UIElement popup = FocusPopup(controlName);
			if (popup != null)
			{
				// The delay continuation does not run on the UI thread, so the repaint is sent
				// back through the element's dispatcher.
				System.Threading.Tasks.Task.Delay(300).ContinueWith(delegate
				{
					popup.Dispatcher.BeginInvoke((Action)delegate
					{
						popup.InvalidateVisual();
					}, Array.Empty<object>());
				});
			}
		});
	}

	private UIElement FocusPopup(string controlName)
	{
		if (!(ContentCtrl.Content is UIElement content))
		{
			return null;
		}
		CommandManager.InvalidateRequerySuggested();
		UIElement focusable = null;
		if (!string.IsNullOrWhiteSpace(controlName))
		{
			// The first match by name, ignoring case, wins, but only if it is focusable and
			// visible. Otherwise the first focusable, visible element in preorder is used.
			focusable = VisualTreeLinq.PreorderVisualTreeTraversal(content, true).OfType<FrameworkElement>().FirstOrDefault((FrameworkElement fe) => string.Equals(fe.Name, controlName, StringComparison.OrdinalIgnoreCase) && fe.Focusable && fe.IsVisible);
		}
		if (focusable == null)
		{
			focusable = VisualTreeLinq.PreorderVisualTreeTraversal(content, true).OfType<UIElement>().FirstOrDefault((UIElement ui) => ui.Focusable && ui.IsVisible);
		}
		focusable?.Dispatcher.InvokeAsync((Action)delegate
		{
			if (focusable.Focus())
			{
				focusable.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
			}
		}, DispatcherPriority.Background);
		// Returns the content root, not the focused element, and returns it even when nothing
		// focusable was found.
		return content;
	}

	private void WindowCloseButton_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}

	private void CenterOwnerWithPositioning()
	{
		if (!(DataContext is WindowHostViewModel windowHostViewModel))
		{
			return;
		}
		WindowPlacementSettings settings = windowHostViewModel.Settings;
		if (settings.Width == 0.0 || settings.Height == 0.0)
		{
			return;
		}
		Fennedor.Helpers.Screen screen = Fennedor.Helpers.Screen.FromWindow(Owner);
		if (!(screen is null))
		{
			// The working area is divided by the DPI scale to get device-independent units. For
			// example, a 2560-pixel width at scale 2.0 gives 1280, so a requested width of 1500
			// with a minimum of 800 becomes min(max(1500, 800), 1280) = 1280.
			double maxWidth = screen.WorkingArea.Width / screen.DpiScale.X;
			double maxHeight = screen.WorkingArea.Height / screen.DpiScale.Y;
			double width = System.Math.Min(System.Math.Max(settings.Width, settings.MinWidth), maxWidth);
			double height = System.Math.Min(System.Math.Max(settings.Height, settings.MinHeight), maxHeight);
			// A maximized or minimized owner does not give useful bounds, so the window is
			// centered on the owner's screen instead.
			if (Owner.WindowState is WindowState.Maximized or WindowState.Minimized)
			{
				WindowHelper.CenterWindowOnScreenWithSize(this, screen.Id, width, height);
			}
			else
			{
				WindowHelper.CenterWindowOnOwnerWithSize(this, width, height);
			}
		}
	}
}
