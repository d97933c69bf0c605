/*
 * Shows the conference tab of the library as a horizontally scrolling strip of webcam thumbnails,
 * plus an "add new" button whose label is sized by the UI scale factor and shrunk to fit two
 * lines. Press, move and release on MainContent drive a hand-written drag scroller.
 * PreviewMouseDown sets MousePressed, PreviewMouseMove scrolls by each pointer delta and estimates
 * a velocity from recent deltas, and a release hooks UpdateVelocity to every rendered frame for a
 * decaying flick. Item press and release events are passed to the shared
 * SelectedItemDoubleClickManager, which is initialized on Loaded with IsOurItem as its filter and
 * cleaned up on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ReactiveUI;
using Splat;
using Fennedor.Core;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    public partial class LibraryConferenceTabView : UserControl, IViewFor<LibraryConferenceTabViewModel>, IDisposable
    {
        #region Private members
        /// <summary>
        /// Guards Dispose so the subscriptions are released at most once.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Pointer position at the previous move event; each move measures deltaX and deltaY
        /// against it.
        /// </summary>
        private Vector lastTouchPos;
        /// <summary>
        /// Where the current press began, for both mouse and touch; moving
        /// DoubleClickDragCancelThreshold away from it cancels the pending selection.
        /// </summary>
        private Point touchDownStartPoint;
        private PlayerSettings playerSettings;

        private CompositeDisposable disposables = new CompositeDisposable();

        // static static fields.
        public static double Delta = 0;
        #region Multitouch Drag/Flick Scrolling
        /// <summary>
        /// Sliding window of recent horizontal move deltas used for the flick velocity; it never
        /// holds more than 11 entries, because the oldest one is dropped only when the count
        /// exceeds 10 before adding.
        /// </summary>
        List<double> deltas = new List<double>();
       
        /// <summary>
        /// Sum of absolute scroll offsets seen since the last release or mouse leave.
        /// </summary>
        double cumulativeDelta = 0;
        double deltaX = 0;
        double deltaY = 0;
        double velocity = 0;
        /// <summary>
        /// Per-frame decay of the flick velocity; a velocity of 50 falls below 1 after about 194
        /// rendered frames (50 × 0.98^194 ≈ 1).
        /// </summary>
        double drag = 0.98;
        bool mousePressed = false;
        #endregion
        #endregion

        #region Dependency properties
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(LibraryConferenceTabViewModel), typeof(LibraryConferenceTabView));
        #endregion

        public LibraryConferenceTabView()
        {
            InitializeComponent();
            this
                .WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // Every fixed size below is multiplied by UIScaleFactor; with 1.5 the previews become
            // 267 by 150 and the two rows 60 and 195 high.
            playerSettings = Locator.Current.GetService<PlayerSettings>();
            this.Resources["MediaPreviewWidth"] = 178 * playerSettings.UIScaleFactor;
            this.Resources["MediaPreviewHeight"] = 100 * playerSettings.UIScaleFactor;
            MainContent.RowDefinitions[0].Height = new GridLength(40 * playerSettings.UIScaleFactor);
            MainContent.RowDefinitions[1].Height = new GridLength(130 * playerSettings.UIScaleFactor);
            AddNewBtn.Width = 100 * playerSettings.UIScaleFactor;
            AddNewBtn.Height = 97 * playerSettings.UIScaleFactor;
            AddNewText.FontSize = 15 * playerSettings.UIScaleFactor;
            AddNewIcon.Width = 50 * playerSettings.UIScaleFactor;
            AddNewIcon.Height = 50 * playerSettings.UIScaleFactor;
            // Skip(1) drops the value WhenAnyValue emits on subscribe, so only real language
            // changes trigger a rescale; activation covers the initial case. ObserveOn is needed
            // because the rescale touches the TextBlock on the UI thread.
            playerSettings
                .WhenAnyValue(x=>x.Language)
                .Skip(1)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async x =>
                {
                    await ScaleTextBlockWithLanguage(AddNewText, playerSettings);
                })
                .DisposeWith(disposables);

            // Selection handling is tied to the visual tree, not to activation, so the manager is
            // set up and torn down each time the view is loaded or unloaded.
            this.Loaded += OnViewLoaded;
            this.Unloaded += OnViewUnloaded;

            // On each activation, every item of the media tab view model resolved from Splat has
            // IsHeld cleared, when that view model and its items exist.
            this.WhenActivated(async d =>
            {
                var LibraryMediaTabViewModel = Locator.Current.GetService<LibraryMediaTabViewModel>();
                if (LibraryMediaTabViewModel != null && LibraryMediaTabViewModel.CurrentItems != null)
                {
                    foreach (MediaItemViewModel it in LibraryMediaTabViewModel.CurrentItems)
                    {
                        it.IsHeld = false;
                    }
                }

                //CALL THIS HERE SINCE CULTURE LANG MIGHT CHANGE FROM THE LAST TIME
                await ScaleTextBlockWithLanguage(AddNewText, playerSettings);
                Disposable.Create(() =>
                {
                }).DisposeWith(d);
            }).DisposeWith(disposables);

        }

        #region ViewModel

        public LibraryConferenceTabViewModel ViewModel
        {
            get => (LibraryConferenceTabViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (LibraryConferenceTabViewModel)value;
        }

        #endregion

        #region Multiplatform Dragging/Scrolling/Mousing
        /// <summary>
        /// The setter acts only on a real change. A release hooks UpdateVelocity to each rendered
        /// frame so the list coasts. A press unhooks it, empties the delta window and zeroes the
        /// velocity so a new drag starts from rest.
        /// </summary>
        public bool MousePressed
        {
            get
            {
                return mousePressed;
            }
            set
            {
                if (value != mousePressed)
                {
                    mousePressed = value;
                    if (!mousePressed)
                    {
                        CompositionTarget.Rendering += UpdateVelocity;
                    }
                    else
                    {
                        CompositionTarget.Rendering -= UpdateVelocity;
                        deltas.Clear();
                        velocity = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Total absolute horizontal travel since the last press, reset in PreviewMouseDown and
        /// compared with DRAG_DIST_THRESHOLD.
        /// </summary>
        public double ABSDelta { get; private set; }

        /// <summary>
        /// By design I don't want the textblock to display more than 2 lines of text
        /// In order to do this, this methos uses FormattedText to calculate the length of the string.
        /// Then it checks the actual textblock's size and resizes the font until the string fits in 2 lines of the textblock
        /// </summary>
        /// <param name="textBlock"> The target textblock</param>
        /// <param name="playerSettings"> the playersettings object used to scale appropriately</param>
        private async Task ScaleTextBlockWithLanguage(TextBlock textBlock, PlayerSettings playerSettings)
        {
            // Measures the label as a single bold line at the base size of 15 times the scale
            // factor, in the current localization culture.
            var formattedText = new FormattedText(textBlock.Text, WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture, FlowDirection.LeftToRight, new Typeface(textBlock.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 15d * playerSettings.UIScaleFactor, Brushes.Black, new NumberSubstitution(), 1);
            // Two lines' worth of room: twice the panel's inner width and twice the one-line text
            // height.
            var maxStringWidth = (AddNewStackPanel.ActualWidth - textBlock.Margin.Left - textBlock.Margin.Right) * 2;
            var maxStringHeight = formattedText.Height * 2;
            var formattedWidth = formattedText.Width;
            // A line that is too wide shrinks the font in proportion, never below 2; base 15 with
            // text 300 wide and a limit of 200 gives 15 × 200/300 = 10.
            if (formattedWidth > maxStringWidth)
            {
                textBlock.FontSize = Math.Max(15d * playerSettings.UIScaleFactor * (maxStringWidth / formattedWidth), 2);
            }
            else
            {
                textBlock.FontSize = Math.Max(15d * playerSettings.UIScaleFactor, 2);
            }
            // Yields to the dispatcher briefly so layout can run and ActualHeight reflects the new
            // font size before the height check.
            await Task.Delay(25);
            // If the wrapped text is still taller than two lines, the font is scaled down from the
            // base size by the ratio of allowed height to actual height.
            if (textBlock.ActualHeight > maxStringHeight)
            {
                textBlock.FontSize = Math.Max(15d * playerSettings.UIScaleFactor * (maxStringHeight / textBlock.ActualHeight), 2);
            }
            else if (textBlock.ActualHeight == maxStringHeight) // Its telling me its exactly 30 but it actually looks like 31
            {
                textBlock.FontSize = Math.Max(15d * playerSettings.UIScaleFactor * ((maxStringHeight - 1) / textBlock.ActualHeight), 2);
            }
        }

        /// <summary>
        /// Runs once per rendered frame: it scrolls by the integer part of velocity and then decays
        /// it. It unhooks itself once |velocity| drops below 1, where the cast already yields a
        /// zero step.
        /// </summary>
        void UpdateVelocity(object sender, EventArgs e)
        {
            if (Math.Abs(velocity) < 1)
            {
                CompositionTarget.Rendering -= UpdateVelocity;
            }
            ItemsListScrollViewer.ScrollToHorizontalOffset(ItemsListScrollViewer.HorizontalOffset + (int)velocity);
            velocity *= drag;
        }

        /// <summary>
        /// Leaving the control counts as a release, so the flick starts and the pressed state
        /// cannot stay stuck.
        /// </summary>
        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (MousePressed)
            {
                MousePressed = false;
                cumulativeDelta = 0;
            }
        }

        private void ItemsList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Sets DragAlways when the whole list fits inside the viewer, i.e. there is nothing to
            // scroll.
            ScrollModeClass.Instance.DragAlways = ItemsList.ActualWidth <= ItemsListScrollViewer.ActualWidth;
        }

        private void ItemsListScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The shared static Delta gets the current offset, and cumulativeDelta adds the offset
            // itself rather than the change.
            Delta = ItemsListScrollViewer.HorizontalOffset;
            cumulativeDelta += Math.Abs(Delta);
        }

        private void ItemsListScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the event handled stops WPF from moving the window when a touch scroll hits
            // the end of its range.
            e.Handled = true;
        }



        /// <summary>
        /// Records where the press started, waits for Util.TouchHold with a 400 ms hold, then reads
        /// the position again. It returns if a library drag is in progress or the pointer moved 60
        /// or more in either axis.
        /// </summary>
        private async void ItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element == null)
            {
                return;
            }

            Point startPoint = e.GetPosition(this);

            bool mouseHeld = await Util.TouchHold(element, TimeSpan.FromMilliseconds(400));

            Point endPoint = e.GetPosition(this);

            //Ignore this event if we're dragging
            if (LibraryDragDrop.IsDragging())
            {
                return;
            }

            double sensitivity = 60;
            if (Math.Abs(startPoint.X - endPoint.X) >= sensitivity ||
                Math.Abs(startPoint.Y - endPoint.Y) >= sensitivity)
            {
                return;
            }
        }

        private void MainContent_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Only tracked while pressed. deltaX is previous minus current, so dragging left gives
            // a positive delta that raises the offset and the content follows the pointer.
            if (MousePressed)
            {
                Point e2pos = e.GetPosition(this);
                Vector pos = new Vector(e2pos.X, e2pos.Y);
                deltaX = lastTouchPos.X - pos.X;
                deltaY = lastTouchPos.Y - pos.Y;
                ABSDelta += Math.Abs(deltaX);
                var threshold = playerSettings.DoubleClickDragCancelThreshold;
                if (Math.Abs(touchDownStartPoint.X - e2pos.X) >= threshold ||
                    Math.Abs(touchDownStartPoint.Y - e2pos.Y) >= threshold)
                {
                    SelectedItemDoubleClickManager.CancelSelection();
                }
                // Sets LibraryLockDelta only when the list is wider than the view and the drag has
                // travelled past DRAG_DIST_THRESHOLD.
                if ((ItemsList.ActualWidth > this.ActualWidth) && (ABSDelta > LibraryDragDrop.DRAG_DIST_THRESHOLD))
                {
                    LibraryDragDrop.LibraryLockDelta = true;
                }
                if (deltas.Count > 10)
                {
                    deltas.RemoveAt(0);
                }
                deltas.Add(deltaX);
                // highest is the largest delta when the average is positive and the smallest
                // otherwise; velocity takes it only if it exceeds the average. For 2, 6, 4 the
                // average is 4 and highest is 6, giving 6. For -2, -6, -4 highest is -6, which is
                // not above -4, so velocity is -4.
                double avg = deltas.Average();
                double last = deltas[deltas.Count - 1];
                double highest = last;
                deltas.ForEach(f =>
                {
                    if (avg > 0)
                    {
                        if (highest < f)
                        {
                            highest = f;
                        }
                    }
                    else
                    {
                        if (highest > f)
                        {
                            highest = f;
                        }
                    }
                });
                if (highest > avg)
                {
                    velocity = highest;
                }
                else
                {
                    velocity = avg;
                }
                // Scrolls by the integer part of deltaX, then stores the position so the next move
                // measures from here.
                ItemsListScrollViewer.ScrollToHorizontalOffset(ItemsListScrollViewer.HorizontalOffset + (int)deltaX);
                lastTouchPos = pos;
            }
        }
        /// <summary>
        /// Starts a drag: this resets the flick state through MousePressed and sets the base point
        /// for deltas, the cancel threshold and ABSDelta.
        /// </summary>
        private void MainContent_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            MousePressed = true;
            Point e2pos = e.GetPosition(this);
            touchDownStartPoint = e2pos;
            lastTouchPos = new Vector(e2pos.X, e2pos.Y);
            ABSDelta = 0;
        }
        private void MainContent_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (MousePressed)
            {
                MousePressed = false;
                cumulativeDelta = 0;
            }
        }
        #endregion

        #region Miscellaneous UI Binding

        /// <summary>
        /// Keeps the list at least as wide as the view; with a view of 800, a 500-wide panel gives
        /// 800 and a 1200-wide panel gives 1200.
        /// </summary>
        private void DeviceItemsPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var l = sender as StackPanel;
            if (l.ActualWidth < this.ActualWidth)
            {
                ItemsList.Width = this.ActualWidth;
            }
            else
            {
                ItemsList.Width = l.ActualWidth;
            }
        }

        private void ItemBox_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            var viewBox = sender as Viewbox;
            PlayerSettings s = Locator.Current.GetService<PlayerSettings>();
            viewBox.Height = 110 * s.UIScaleFactor;
        }

        /// <summary>
        /// Only elements whose DataContext is a WebcamThumbnailViewModel are passed to the
        /// selection manager.
        /// </summary>
        private void ItemLeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            var grid = sender as FrameworkElement;
            if (grid == null)
            {
                return;
            }
            if (!(grid.DataContext is WebcamThumbnailViewModel vm))
            {
                return;
            }
            SelectedItemDoubleClickManager.HandleItemMouseDown(vm);
        }

        private void ItemLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            var grid = sender as FrameworkElement;
            if (grid == null)
            {
                return;
            }
            if (!(grid.DataContext is WebcamThumbnailViewModel vm))
            {
                return;
            }

            // A mouse-up promoted from stylus or touch updates the manager but never opens
            // anything; only a true result for real mouse input adds the webcam to the scatter
            // view.
            if (IsActualMouseInput(e))
            {
                //If mouse up on same item
                if (SelectedItemDoubleClickManager.HandleItemMouseUp(vm))
                {
                    AddScatterViewItemToScatterView(vm);
                }
            }
            else
            {
                SelectedItemDoubleClickManager.HandleItemMouseUp(vm);
            }
        }

        private void ItemTouchDown(object sender, TouchEventArgs e)
        {
            // Touch events produced from mouse input by MouseTouchDevice are skipped so the same
            // press is not handled by both the mouse and touch handlers.
            if (IsMousePromotedTouch(e)) { return; }

            var grid = sender as FrameworkElement;
            if (grid == null)
            {
                return;
            }
            if (!(grid.DataContext is WebcamThumbnailViewModel vm))
            {
                return;
            }
            touchDownStartPoint = e.GetTouchPoint(this).Position;
            SelectedItemDoubleClickManager.HandleItemMouseDown(vm);
        }

        private void ItemTouchUp(object sender, TouchEventArgs e)
        {
            if (IsMousePromotedTouch(e)) { return; }

            var grid = sender as FrameworkElement;
            if (grid == null)
            {
                return;
            }
            if (!(grid.DataContext is WebcamThumbnailViewModel vm))
            {
                return;
            }
            SelectedItemDoubleClickManager.HandleItemMouseUp(vm);
        }
        #endregion
        #region Double-Click Helpers


        /// <summary>
        /// Finds the ancestor UserControl named ShellCV and the webcam ScatterView inside it,
        /// returning silently if either is missing. In the Launcher or MultiPlayer app, when a last
        /// camera position and bounds are stored, it sets both override flags. The item is placed
        /// at the connection's default coordinates, or at the container centre when a coordinate is
        /// 0 or less; for a 1920-wide container and X of 0, that gives 960.
        /// </summary>
        private void AddScatterViewItemToScatterView(WebcamThumbnailViewModel wtvm)
        {
            var container = Util.GetVisualAncestor<UserControl>(this, "ShellCV");
            if (container == null)
            {
                return;
            }


            var scatterView = VisualUtility.FindChild(container, ScatterView.WebCamScatterViewName) as ScatterView;
            if (scatterView == null)
            {
                return;
            }

            // Our workaround of not being able to smoothly transition between the two
            if (AppInfo.Instance.CurrentApp == AppID.Launcher || AppInfo.Instance.CurrentApp == AppID.MultiPlayer)
            {
                if (ScatterViewHelper.LAST_CAMERA_SCATTER_POS != null &&
                    ScatterViewHelper.LAST_CAMERA_SCATTERITEM_BOUNDS != null)
                {
                    ScatterViewHelper.OVERRIDE_CAMERA_POS_FLAG = true;
                    ScatterViewHelper.OVERRIDE_CAMERA_SIZE_FLAG = true;
                }
            }

            var x = wtvm.ConnectionDefaultX <= 0 ? container.ActualWidth * 0.5 : wtvm.ConnectionDefaultX;
            var y = wtvm.ConnectionDefaultY <= 0 ? container.ActualHeight * 0.5 : wtvm.ConnectionDefaultY;

            ScatterViewHelper.AddScatterItemToScatterView(
                new Point(x, y),
                scatterView,
                wtvm
            );
        }

        private bool IsActualMouseInput(MouseButtonEventArgs e)
        {
            // A StylusDevice on a mouse event means it was promoted from stylus or touch input.
            if (e.StylusDevice != null)
            {
                return false;
            }

            return true;
        }

        private bool IsMousePromotedTouch(TouchEventArgs e)
        {
            var device = e.TouchDevice as MouseTouchDevice;
            // True only for touch events raised by a MouseTouchDevice that reports itself as
            // mouse-driven.
            return device != null && device.IsMouse;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// The disposed flag makes repeated calls no-ops; subscriptions are released only on the
        /// explicit Dispose path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }

                disposed = true;
            }
        }

        ~LibraryConferenceTabView()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(false);
        }

        public void Dispose()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(true);
            // Cleanup has run, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Load/Unload

        /// <summary>
        /// On view load, clear the item selection.  This fixes an issue where a lingering reference may be preserved in memory (particularly for thumbnails, which may cause them not to load.)  Also, this ensures there is no left-over selection from the last time we used the library.
        /// </summary>
        private void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            // IsOurItem limits the shared manager to this tab's webcam thumbnails.
            SelectedItemDoubleClickManager.Initialize(this, IsOurItem);
        }

        /// <summary>
        /// On view unload, clear the item selection.  This is necessary to stop faulty memory references from preventing CleanUpDeletedThumbnailTempFolders from working.
        /// </summary>
        private void OnViewUnloaded(object sender, RoutedEventArgs e)
        {
            SelectedItemDoubleClickManager.Cleanup();
        }

        /// <summary>
        /// Returns whether or not the SelectedItemDoubleClickManager is allowed to select the given item.
        /// </summary>
        private bool IsOurItem(object item)
        {
            if (item is WebcamThumbnailViewModel thumb)
            {
                // A null ViewModel or WebcamCollection yields false, as does any thumbnail not in
                // the current collection.
                return ViewModel?.WebcamCollection?.Contains(thumb) == true;
            }

            return false;
        }
        #endregion

    }
}
