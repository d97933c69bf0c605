/*
 * WPF code-behind for a file picker view that sits between a ReactiveUI view model and two
 * ListViews (details grid and icons) plus a navigation tree. On first load it restores the saved
 * navigation-pane and column widths. On unload it saves the window size, those widths and the
 * icon-view choice back into the player settings. It mirrors selection between the two lists, and
 * it treats a click-and-release on an already-selected item as activation unless the pointer or
 * the scroll position moved. Column headers get hand-made mouse and touch resizing through their
 * gripper thumbs, with a floor of 80 DIPs.
 */
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Fennedor.Reactiv.Controls.Services;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.ViewModels.Dialogs;
using ReactiveUI;

namespace Fennedor.Reactiv.Views
{
	public partial class ReactivFilePickerView : UserControl, IViewFor<ReactivFilePickerViewModel>, IDisposable
	{
		/// <summary>
		/// Holds the constructor's subscriptions, including the WhenActivated registration; Dispose
		/// releases them all at once.
		/// </summary>
		private readonly CompositeDisposable disposables = new CompositeDisposable();

		/// <summary>
		/// A dependency property, so the view model can be set by XAML bindings and the
		/// WhenAnyValue chains in the constructor see every change.
		/// </summary>
		public static readonly DependencyProperty ViewModelProperty =
		    DependencyProperty.Register(nameof(ViewModel), typeof(ReactivFilePickerViewModel), typeof(ReactivFilePickerView));

		public ReactivFilePickerViewModel ViewModel
		{
			get => GetValue(ViewModelProperty) as ReactivFilePickerViewModel;
			set => SetValue(ViewModelProperty, value);
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			// Any object that is not a picker view model becomes null through the as-cast, which
			// clears the view model instead of throwing.
			set => ViewModel = value as ReactivFilePickerViewModel;
		}

		/// <summary>
		/// Loaded can fire again when the control is re-added to a visual tree, so this flag limits
		/// restoring to the first time. hostWindow is captured at load because Window.GetWindow may
		/// no longer find the window once the control is unloaded.
		/// </summary>
		private bool widthsRestored;
		private Window hostWindow;

		public ReactivFilePickerView()
		{
			InitializeComponent();

			this.Loaded += (_, __) =>
			{
				if (widthsRestored)
				{
					return;
				}

				// Set before the try, so a restore that fails is not retried on a later Loaded.
				widthsRestored = true;
				hostWindow = Window.GetWindow(this);

				try
				{
					var persisted = AppInfo.Instance?.PlayerSettings?.ReactivFilePickerUi;
					if (persisted is null)
					{
						return;
					}

					// A width of zero or less counts as never saved, and the width from markup
					// stays.
					if (persisted.NavigationPaneWidth > 0)
					{
						NavColumn.Width = new GridLength(persisted.NavigationPaneWidth, GridUnitType.Pixel);
					}

					// Columns are addressed by position 0–3 (name, date modified, type, size), so
					// nothing is restored unless the grid has at least four columns.
					if (ItemsListDetails?.View is GridView gv && gv.Columns.Count >= 4)
					{
						if (persisted.NameColumnWidth > 0)
						{
							gv.Columns[0].Width = persisted.NameColumnWidth;
						}

						if (persisted.DateModifiedColumnWidth > 0)
						{
							gv.Columns[1].Width = persisted.DateModifiedColumnWidth;
						}

						if (persisted.TypeColumnWidth > 0)
						{
							gv.Columns[2].Width = persisted.TypeColumnWidth;
						}

						if (persisted.SizeColumnWidth > 0)
						{
							gv.Columns[3].Width = persisted.SizeColumnWidth;
						}
					}
				}
				catch
				{
					// Ignore persistence errors.
				}
			};

			this.Unloaded += (_, __) =>
			{
				try
				{
					var settings = AppInfo.Instance?.PlayerSettings;
					if (settings is null)
					{
						return;
					}

					// Creates the picker section the first time anything is saved.
					settings.ReactivFilePickerUi ??= new ReactivFilePickerUiSettings();

					var window = hostWindow ?? Window.GetWindow(this);
					if (window is not null)
					{
						// When maximized, RestoreBounds supplies the normal-state size, so
						// reopening restores the user's window size and not the full-screen size.
						var rect = window.WindowState == WindowState.Maximized
						    ? window.RestoreBounds
						    : new Rect(0, 0, window.ActualWidth, window.ActualHeight);

						if (rect.Width > 0)
						{
							settings.ReactivFilePickerUi.WindowWidth = rect.Width;
						}

						if (rect.Height > 0)
						{
							settings.ReactivFilePickerUi.WindowHeight = rect.Height;
						}
					}

					if (NavColumn != null && NavColumn.ActualWidth > 0)
					{
						settings.ReactivFilePickerUi.NavigationPaneWidth = NavColumn.ActualWidth;
					}

					if (ItemsListDetails?.View is GridView gv && gv.Columns.Count >= 4)
					{
						var nameWidth = gv.Columns[0].Width;
						// A column left on auto width reports NaN; it is skipped so the last
						// explicit saved width survives.
						if (!double.IsNaN(nameWidth) && nameWidth > 0)
						{
							settings.ReactivFilePickerUi.NameColumnWidth = nameWidth;
						}

						var dateWidth = gv.Columns[1].Width;
						if (!double.IsNaN(dateWidth) && dateWidth > 0)
						{
							settings.ReactivFilePickerUi.DateModifiedColumnWidth = dateWidth;
						}

						var typeWidth = gv.Columns[2].Width;
						if (!double.IsNaN(typeWidth) && typeWidth > 0)
						{
							settings.ReactivFilePickerUi.TypeColumnWidth = typeWidth;
						}

						var sizeWidth = gv.Columns[3].Width;
						if (!double.IsNaN(sizeWidth) && sizeWidth > 0)
						{
							settings.ReactivFilePickerUi.SizeColumnWidth = sizeWidth;
						}
					}

					// Falls back to DataContext for the case where only the DataContext was
					// assigned and the ViewModel property was not.
					var vm = ViewModel ?? DataContext as ReactivFilePickerViewModel;
					if (vm is not null)
					{
						settings.ReactivFilePickerUi.PreferLargeIconView = vm.IsLargeIconView;
					}

					// Saves on every unload; any exception in the whole save path is swallowed so
					// closing the picker never fails.
					settings.Save();
				}
				catch
				{
					// Ignore persistence errors.
				}
			};

			// Every view model assigned becomes the DataContext, so XAML bindings follow it.
			this.WhenAnyValue(x => x.ViewModel)
			    .BindTo(this, x => x.DataContext)
			    .DisposeWith(disposables);

			// Selection mode is re-evaluated each time a non-null view model is set: Extended
			// allows Ctrl/Shift multi-selection, Single otherwise, and both lists get the same
			// mode.
			this.WhenAnyValue(x => x.ViewModel)
			    .Where(vm => vm is not null)
			    .ObserveOn(RxApp.MainThreadScheduler)
			    .Subscribe(vm =>
			    {
				    SelectionMode mode = vm.AllowMultiSelect ? SelectionMode.Extended : SelectionMode.Single;

				    if (ItemsListDetails is not null)
				    {
					    ItemsListDetails.SelectionMode = mode;
				    }

				    if (ItemsListIcons is not null)
				    {
					    ItemsListIcons.SelectionMode = mode;
				    }
			    })
			    .DisposeWith(disposables);

			// While the view is activated it is the on-screen keyboard owner; deactivation
			// disposes waDisposables, which runs ResetOwner.
			this.WhenActivated(waDisposables =>
			{
				OnScreenKeyboardService keyBoardService = Locator.Current.GetService<OnScreenKeyboardService>();
				keyBoardService.SetOwnerAndKeyboardView(this, false);

				Disposable.Create(() => keyBoardService.ResetOwner(false, true))
				          .DisposeWith(waDisposables);
			}).DisposeWith(disposables);
		}

		public void Dispose()
		{
			disposables.Dispose();
		}

		/// <summary>
		/// Enter navigates to the typed path and records it in history; Handled is set before the
		/// await so the key does not continue routing.
		/// </summary>
		private async void PathTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
			{
				return;
			}

			var vm = ViewModel ?? DataContext as ReactivFilePickerViewModel;
			if (vm is null)
			{
				return;
			}

			e.Handled = true;
			await vm.NavigateToAsync(vm.PathText, addToHistory: true);
		}

		private async void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			var vm = ViewModel ?? DataContext as ReactivFilePickerViewModel;
			if (vm is null)
			{
				return;
			}

			// Only tree selections that are PickerTreeNode instances reach the view model; a
			// cleared selection is ignored.
			if (e.NewValue is ReactivFilePickerViewModel.PickerTreeNode node)
			{
				await vm.HandleTreeNodeSelectedAsync(node);
			}
		}

		private async void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
		{
			var vm = ViewModel ?? DataContext as ReactivFilePickerViewModel;
			if (vm is null)
			{
				return;
			}

			// Tree children are loaded when a node is expanded, using the node bound to the
			// expanded TreeViewItem.
			if (sender is TreeViewItem item && item.DataContext is ReactivFilePickerViewModel.PickerTreeNode node)
			{
				await vm.EnsureTreeChildrenAsync(node);
			}
		}

		/// <summary>
		/// True while this code copies a selection into the other list; the SelectionChanged that
		/// copy raises then returns early instead of echoing back.
		/// </summary>
		private bool syncingSelection;

		private void ItemsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var vm = ViewModel ?? DataContext as ReactivFilePickerViewModel;
			if (vm is null)
			{
				return;
			}

			if (syncingSelection)
			{
				return;
			}

			if (sender is not ListView currentList)
			{
				return;
			}

			var selected = new List<ReactivFilePickerViewModel.PickerListItem>();
			// In Single mode the one selected item comes from SelectedItem; an empty selection
			// yields an empty list, which clears the view model's selection.
			if (currentList.SelectionMode == SelectionMode.Single)
			{
				if (currentList.SelectedItem is ReactivFilePickerViewModel.PickerListItem only)
				{
					selected.Add(only);
				}
			}
			else
			{
				selected = currentList.SelectedItems.Cast<ReactivFilePickerViewModel.PickerListItem>().ToList();
			}

			vm.SetSelectedListItems(selected);

			// Keep the other view in sync
			ListView other = (currentList == ItemsListDetails) ? ItemsListIcons : ItemsListDetails;
			if (other is not null)
			{
				syncingSelection = true;
				try
				{
					if (other.SelectionMode == SelectionMode.Single)
					{
						// With an empty selection FirstOrDefault is null, which clears the other
						// list's selection.
						other.SelectedItem = selected.FirstOrDefault();
					}
					else
					{
						// Clearing then re-adding rebuilds the other list's selection in the same
						// order as the source list.
						other.SelectedItems.Clear();
						foreach (var item in selected)
						{
							other.SelectedItems.Add(item);
						}
					}
				}
				finally
				{
					syncingSelection = false;
				}
			}
		}

		/// <summary>
		/// State for a press on an already-selected item, carried from mouse-down through move to
		/// mouse-up. A NaN start offset means the scroll position was unknown, and the scroll check
		/// is then skipped.
		/// </summary>
		private bool pendingActivate;
		private bool pendingActivateMoved;
		private Point pendingActivateStart;
		private double pendingActivateStartHOffset = double.NaN;
		private double pendingActivateStartVOffset = double.NaN;
		private ReactivFilePickerViewModel.PickerListItem pendingActivateItem;
		private ListView pendingActivateList;

		private async void ItemsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton != MouseButton.Left)
			{
				return;
			}

			// Ctrl/Shift clicks are left entirely to the ListView's own multi-selection handling.
			if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
			{
				return;
			}

			if (sender is not ListView list)
			{
				return;
			}

			if (e.OriginalSource is not DependencyObject source)
			{
				return;
			}

			var container = ItemsControl.ContainerFromElement(list, source) as ListViewItem;
			// Only a press on an item that is already selected arms activation; a press on an
			// unselected item just selects it through normal handling.
			if (container is null || !container.IsSelected)
			{
				return;
			}

			if (container.DataContext is not ReactivFilePickerViewModel.PickerListItem item)
			{
				return;
			}

			pendingActivate = true;
			pendingActivateMoved = false;
			pendingActivateItem = item;
			pendingActivateList = list;
			pendingActivateStart = e.GetPosition(list);

			try
			{
				// Forces the template to be applied so PART_ScrollViewer can be found even if the
				// list has not rendered yet.
				list.ApplyTemplate();
				var sv = list.Template?.FindName("PART_ScrollViewer", list) as ScrollViewer;
				if (sv is not null)
				{
					pendingActivateStartHOffset = sv.HorizontalOffset;
					pendingActivateStartVOffset = sv.VerticalOffset;
				}
				else
				{
					pendingActivateStartHOffset = double.NaN;
					pendingActivateStartVOffset = double.NaN;
				}
			}
			catch
			{
				pendingActivateStartHOffset = double.NaN;
				pendingActivateStartVOffset = double.NaN;
			}
		}

		private void ItemsList_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (!pendingActivate)
			{
				return;
			}

			if (e.LeftButton != MouseButtonState.Pressed)
			{
				return;
			}

			if (sender is not ListView list)
			{
				return;
			}

			if (list != pendingActivateList)
			{
				return;
			}

			// If both system drag distances are 4 DIPs and the defaults apply, cancelThreshold =
			// max(24, 4×6) = 24. A move of dx=20, dy=15 gives 400+225=625 ≥ 576, which cancels
			// activation. Comparing squares avoids a square root.
			var threshold = Math.Max(SystemParameters.MinimumHorizontalDragDistance, SystemParameters.MinimumVerticalDragDistance);
			double minDips = 24;
			double mult = 6;
			try
			{
				var ui = AppInfo.Instance?.PlayerSettings?.ReactivFilePickerUi;
				if (ui is not null)
				{
					if (ui.ActivateDragCancelMinDips > 0)
					{
						minDips = ui.ActivateDragCancelMinDips;
					}

					if (ui.ActivateDragCancelMultiplier > 0)
					{
						mult = ui.ActivateDragCancelMultiplier;
					}
				}
			}
			catch
			{
			}

			var cancelThreshold = Math.Max(minDips, threshold * mult);
			var pos = e.GetPosition(list);
			var dx = pos.X - pendingActivateStart.X;
			var dy = pos.Y - pendingActivateStart.Y;
			// Once set, moved stays true until the next mouse-up or mouse-down resets it, even if
			// the pointer returns to the start.
			if ((dx * dx) + (dy * dy) >= (cancelThreshold * cancelThreshold))
			{
				pendingActivateMoved = true;
			}
		}

		private async void ItemsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (!pendingActivate)
			{
				return;
			}

			if (sender is not ListView list)
			{
				return;
			}

			// A release over a different list drops the pending press without activating anything.
			if (list != pendingActivateList)
			{
				pendingActivate = false;
				pendingActivateItem = null;
				pendingActivateList = null;
				pendingActivateStartHOffset = double.NaN;
				pendingActivateStartVOffset = double.NaN;
				return;
			}

			// Snapshots the pending state before clearing it, so the checks below use the press
			// that started this gesture.
			var item = pendingActivateItem;
			var moved = pendingActivateMoved;
			var startHOffset = pendingActivateStartHOffset;
			var startVOffset = pendingActivateStartVOffset;

			// Reset state immediately so other mouse-ups do not repeatedly trigger.
			pendingActivate = false;
			pendingActivateMoved = false;
			pendingActivateItem = null;
			pendingActivateList = null;
			pendingActivateStartHOffset = double.NaN;
			pendingActivateStartVOffset = double.NaN;

			bool scrollMoved = false;
			// A negative setting keeps the 0.25 default; a setting of 0 makes any scroll at all
			// cancel activation.
			double scrollEps = 0.25;
			try
			{
				var ui = AppInfo.Instance?.PlayerSettings?.ReactivFilePickerUi;
				if (ui is not null && ui.ActivateScrollCancelEpsilon >= 0)
				{
					scrollEps = ui.ActivateScrollCancelEpsilon;
				}
			}
			catch
			{
			}

			try
			{
				list.ApplyTemplate();
				if (list.Template?.FindName("PART_ScrollViewer", list) is ScrollViewer sv)
				{
					// Example: a press at VerticalOffset 3.0 released at 3.5 differs by 0.5 >
					// 0.25, so touch-panning the list is treated as a scroll and not a click.
					if (!double.IsNaN(startHOffset)
					    && Math.Abs(sv.HorizontalOffset - startHOffset) > scrollEps)
					{
						scrollMoved = true;
					}

					if (!double.IsNaN(startVOffset)
					    && Math.Abs(sv.VerticalOffset - startVOffset) > scrollEps)
					{
						scrollMoved = true;
					}
				}
			}
			catch
			{
			}

			if (moved || scrollMoved || item is null) // User dragged → treat as a selection, not activation.
			{
				return;
			}

			if (e.OriginalSource is not DependencyObject source)
			{
				return;
			}

			// The item under the pointer is resolved again at release; it must still be selected
			// and be the same reference as at press, so releasing over another row does nothing.
			var container = ItemsControl.ContainerFromElement(list, source) as ListViewItem;
			if (container is null || !container.IsSelected)
			{
				return;
			}

			if (container.DataContext is not ReactivFilePickerViewModel.PickerListItem clickItem)
			{
				return;
			}

			if (!ReferenceEquals(clickItem, item))
			{
				return;
			}

			var vm = ViewModel ?? DataContext as ReactivFilePickerViewModel;
			if (vm is null)
			{
				return;
			}

			e.Handled = true;
			// A confirmed click on a selected item goes through the same handler as a
			// double-click.
			await vm.HandleListItemDoubleClickAsync(item);
		}

		private async void ItemsList_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
			{
				return;
			}

			if (sender is not ListView list)
			{
				return;
			}

			// Don't steal Enter from the path TextBox or other inputs.
			if (Keyboard.FocusedElement is TextBox)
			{
				return;
			}

			// In Extended mode SelectedItem may be null while SelectedItems is not, so the first
			// entry of SelectedItems is the fallback.
			var item = list.SelectedItem as ReactivFilePickerViewModel.PickerListItem;
			if (item is null && list.SelectedItems != null && list.SelectedItems.Count > 0)
			{
				item = list.SelectedItems[0] as ReactivFilePickerViewModel.PickerListItem;
			}

			if (item is null)
			{
				return;
			}

			var vm = ViewModel ?? DataContext as ReactivFilePickerViewModel;
			if (vm is null)
			{
				return;
			}

			e.Handled = true;
			await vm.HandleListItemDoubleClickAsync(item);
		}

		/// <summary>
		/// Touch and mouse column drags keep separate state. Each records the starting pointer X
		/// and column width, and each move sets width = start width + pointer delta.
		/// </summary>
		private bool touchResizingColumn;
		private Thumb touchResizeThumb;
		private GridViewColumn touchResizeColumn;
		private double touchResizeStartX;
		private double touchResizeStartWidth;

		private bool mouseResizingColumn;
		private Thumb mouseResizeThumb;
		private GridViewColumn mouseResizeColumn;
		private double mouseResizeStartX;
		private double mouseResizeStartWidth;

		private void HeaderGripper_PreviewTouchDown(object sender, TouchEventArgs e)
		{
			if (sender is not Thumb thumb)
			{
				return;
			}

			var header = thumb.TemplatedParent as GridViewColumnHeader;
			var column = header?.Column;
			if (header is null || column is null)
			{
				return;
			}

			// An auto-sized column has NaN width, so the header's rendered width becomes the
			// starting point and the first drag turns it into an explicit width.
			var width = column.Width;
			if (double.IsNaN(width) || width <= 0)
			{
				width = header.ActualWidth;
			}

			touchResizingColumn = true;
			touchResizeThumb = thumb;
			touchResizeColumn = column;
			// Measured against a fixed reference rather than the header, so the header moving as
			// the column grows does not skew the delta.
			touchResizeStartX = e.GetTouchPoint(null).Position.X;
			touchResizeStartWidth = width;

			// Capturing keeps move and up events coming to this narrow thumb after the finger
			// leaves it; Handled stops the thumb's own handlers from starting a second drag.
			thumb.CaptureTouch(e.TouchDevice);
			e.Handled = true;
		}

		private void HeaderGripper_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (sender is not Thumb thumb)
			{
				return;
			}

			var header = thumb.TemplatedParent as GridViewColumnHeader;
			var column = header?.Column;
			if (header is null || column is null)
			{
				return;
			}

			var width = column.Width;
			if (double.IsNaN(width) || width <= 0)
			{
				width = header.ActualWidth;
			}

			mouseResizingColumn = true;
			mouseResizeThumb = thumb;
			mouseResizeColumn = column;
			// Same fixed reference as the touch path, so the delta is not affected by the header
			// shifting.
			mouseResizeStartX = e.GetPosition(null).X;
			mouseResizeStartWidth = width;

			thumb.CaptureMouse();
			e.Handled = true;
		}

		private void HeaderGripper_PreviewTouchMove(object sender, TouchEventArgs e)
		{
			if (!touchResizingColumn)
			{
				return;
			}

			var thumb = sender as Thumb;
			if (thumb is null || !ReferenceEquals(thumb, touchResizeThumb) || touchResizeColumn is null)
			{
				return;
			}

			var currentX = e.GetTouchPoint(null).Position.X;
			var delta = currentX - touchResizeStartX;
			// Example: start width 150 with the finger moved 100 DIPs left gives 50, which is
			// raised to the 80 minimum.
			var newWidth = touchResizeStartWidth + delta;
			const double minWidth = 80;
			if (newWidth < minWidth)
			{
				newWidth = minWidth;
			}

			touchResizeColumn.Width = newWidth;
			e.Handled = true;
		}

		private void HeaderGripper_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (!mouseResizingColumn)
			{
				return;
			}

			var thumb = sender as Thumb;
			if (thumb is null || !ReferenceEquals(thumb, mouseResizeThumb) || mouseResizeColumn is null)
			{
				return;
			}

			// If the button was released where this thumb did not see the up event, the next move
			// ends the drag instead of resizing.
			if (e.LeftButton != MouseButtonState.Pressed)
			{
				EndHeaderGripperMouse(thumb, e);
				return;
			}

			var currentX = e.GetPosition(null).X;
			var delta = currentX - mouseResizeStartX;
			var newWidth = mouseResizeStartWidth + delta;
			const double minWidth = 80;
			if (newWidth < minWidth)
			{
				newWidth = minWidth;
			}

			mouseResizeColumn.Width = newWidth;
			e.Handled = true;
		}

		/// <summary>
		/// Touch-up and lost capture both end the drag; the flag check in EndHeaderGripperTouch
		/// makes a second call return without doing anything.
		/// </summary>
		private void HeaderGripper_PreviewTouchUp(object sender, TouchEventArgs e)
		{
			EndHeaderGripperTouch(sender as Thumb, e);
		}

		private void HeaderGripper_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			EndHeaderGripperMouse(sender as Thumb, e);
		}

		private void HeaderGripper_LostTouchCapture(object sender, TouchEventArgs e)
		{
			EndHeaderGripperTouch(sender as Thumb, e);
		}

		private void HeaderGripper_LostMouseCapture(object sender, MouseEventArgs e)
		{
			EndHeaderGripperMouse(sender as Thumb, e);
		}

		/// <summary>
		/// Shared end path for touch resizing: it releases capture, clears all touch resize state
		/// and marks the event handled. Without the flag it returns immediately.
		/// </summary>
		private void EndHeaderGripperTouch(Thumb thumb, TouchEventArgs e)
		{
			if (!touchResizingColumn)
			{
				return;
			}

			if (thumb is not null && e is not null)
			{
				try
				{
					// A failed release is ignored so that the resize state below is still cleared.
					thumb.ReleaseTouchCapture(e.TouchDevice);
				}
				catch
				{
				}
			}

			touchResizingColumn = false;
			touchResizeThumb = null;
			touchResizeColumn = null;
			touchResizeStartX = 0;
			touchResizeStartWidth = 0;

			if (e is not null)
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Shared end path for mouse resizing, reached from button-up, lost capture or a move with
		/// the button already up; it returns early when no resize is active.
		/// </summary>
		private void EndHeaderGripperMouse(Thumb thumb, MouseEventArgs e)
		{
			if (!mouseResizingColumn)
			{
				return;
			}

			if (thumb is not null)
			{
				try
				{
					// Releasing capture can itself raise LostMouseCapture, which re-enters this
					// method. That call only repeats the release and the clearing, so the outcome
					// is the same.
					thumb.ReleaseMouseCapture();
				}
				catch
				{
				}
			}

			mouseResizingColumn = false;
			mouseResizeThumb = null;
			mouseResizeColumn = null;
			mouseResizeStartX = 0;
			mouseResizeStartWidth = 0;

			if (e is not null)
			{
				e.Handled = true;
			}
		}
	}
}
