/*
 * Hosts a toolbar on a canvas that the user can drag by touch, snap to a left dock and throw with
 * inertia inside the parent window. On load the control finds its window, wires the toolbar's
 * manipulation and touch events, and places the toolbar at a dock. Each manipulation delta adds to
 * VirtualToolBarPos, the unsnapped top-left point shared by every handler, and SetPosition then
 * draws the toolbar at that point or at DockLeftPos. When the gesture ends, edge rules pull the
 * toolbar back from the window borders, and a window resize recomputes the docks and places the
 * toolbar again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Splat;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls.Views.Presentation.Huddle
{
    /// <summary>
    /// Interaction logic for ConferenceToolbarView.xaml
    /// </summary>
    public partial class ConferenceToolbarView : UserControl
    {
        /// <summary>
        /// Host window found on load; its ActualWidth and ActualHeight set every edge and dock used
        /// below.
        /// </summary>
        private Window window = null;
        /// <summary>
        /// -1 means no touch owns the drag; otherwise it holds the id of the first touch that went
        /// down on the toolbar.
        /// </summary>
        public int DraggingTouchId { get; private set; } = -1;
        public bool IsDragging { get; private set; } = false;
        public Point DockLeftPos { get; private set; }
        public Point DockRightPos { get; private set; }
        /// <summary>
        /// Set to Left while SetPosition snaps to DockLeftPos and to Free otherwise; PlaceTools
        /// reads it to choose a dock after a resize.
        /// </summary>
        private ToolsViewModel.ToolsDockPos toolsDockPos;

        private Point lastPos;
        private Point startDragPos;

        public double ThresholdToolsSnapDist { get; set; }

        /// <summary>
        /// Where the drag has actually taken the toolbar, before snapping, so the drawn position
        /// can differ from it while snapped.
        /// </summary>
        private Point VirtualToolBarPos;
        /// <summary>
        /// Bottom-left corner of the toolbar, recomputed from VirtualToolBarPos plus the toolbar
        /// height whenever that point changes.
        /// </summary>
        private Point VirtualToolBarBotPos;

        public ConferenceToolbarView()
        {
            InitializeComponent();
            Loaded += ConferenceToolbarView_Loaded;
            Unloaded += ConferenceToolbarView_Unloaded;
        }

        private void ToolBar_ManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {
            // WPF measures this in device-independent units per millisecond squared, so a small
            // value lets a thrown toolbar coast a long way.
            e.TranslationBehavior.DesiredDeceleration = 0.01;
        }

        private void ToolBar_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            // Deltas are reported in this control's coordinates; measured against the moving
            // toolbar itself they would shift as it moves.
            e.ManipulationContainer = this;
        }

        private void ToolBar_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            SetPosition(e.DeltaManipulation.Translation);

            // Rect(Size) starts at (0,0), so on a 1920x1080 window this covers 0..1870 by 0..1030.
            var maxRect = new Rect(new Size(window.ActualWidth - 50, window.ActualHeight - 50));
            var toolBarRect = new Rect(VirtualToolBarPos, ToolBar.RenderSize);

            // Only the inertial phase is cut short, and only once the whole unsnapped toolbar
            // leaves maxRect; a toolbar 100 wide at X 1800 reaches 1900 and stops coasting, while
            // a finger can still drag it anywhere.
            if (e.IsInertial && !maxRect.Contains(toolBarRect))
            {
                e.Complete();
            }
        }

        private void ToolBar_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ///Sides

            if (VirtualToolBarPos.X > window.ActualWidth - 100)
            {
                // Near the right edge, a toolbar whose bottom (or, in the next test, whose top)
                // lies within 160 of the window's vertical centre is pulled 120 in from the right
                // edge; with width 1920, height 1080 and toolbar width 80, X 1850 and Y 500 give X
                // 1720.
                if (VirtualToolBarBotPos.Y > window.ActualHeight / 2 - 160 && VirtualToolBarBotPos.Y < window.ActualHeight / 2 + 160)
                {
                    var toolBarPos = new Point(window.ActualWidth - ToolBar.ActualWidth - 120, VirtualToolBarPos.Y);
                    Canvas.SetLeft(ToolBar, window.ActualWidth - ToolBar.ActualWidth - 120);
                    Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
                    PlaceSubMenus();
                    VirtualToolBarPos = toolBarPos;
                    VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                }

                // Y is unchanged by the block above, so when both tests hold this one repeats the
                // same placement with the same result.
                if (VirtualToolBarPos.Y > window.ActualHeight / 2 - 160 && VirtualToolBarPos.Y < window.ActualHeight / 2 + 160)
                {
                    var toolBarPos = new Point(window.ActualWidth - ToolBar.ActualWidth - 120, VirtualToolBarPos.Y);
                    Canvas.SetLeft(ToolBar, window.ActualWidth - ToolBar.ActualWidth - 120);
                    Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
                    PlaceSubMenus();
                    VirtualToolBarPos = toolBarPos;
                    VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                }

                // Runs after the band tests, so only a toolbar they left in place is tested; X
                // 1880 with Y outside the band becomes 1920 - 80 - 50 = 1790.
                if (VirtualToolBarPos.X > window.ActualWidth - 50)
                {
                    var toolBarPos = new Point(window.ActualWidth - ToolBar.ActualWidth - 50, VirtualToolBarPos.Y);
                    Canvas.SetLeft(ToolBar, window.ActualWidth - ToolBar.ActualWidth - 50);
                    Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
                    PlaceSubMenus();
                    VirtualToolBarPos = toolBarPos;
                    VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                }
            }

            // Each block stores its result in VirtualToolBarPos, so the later top and bottom tests
            // see the clamped X; a drop at the top-left corner gets X 50 and then Y 50.
            if (VirtualToolBarPos.X < 50)
            {
                var toolBarPos = new Point(50, VirtualToolBarPos.Y);
                Canvas.SetLeft(ToolBar, 50);
                Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
                PlaceSubMenus();
                VirtualToolBarPos = toolBarPos;
                VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
            }

            ///Top
            if (VirtualToolBarPos.Y < 50)
            {
                // Tests the toolbar height, not its position: with window height 1080 the band is
                // 380..700, so a toolbar 400 high (460) moves 120 further left as well as down to
                // Y 50.
                if (VirtualToolBarPos.X > window.ActualWidth - 150)
                {
                    if (ToolBar.ActualHeight + 60 > window.ActualHeight / 2 - 160 && ToolBar.ActualHeight + 60 < window.ActualHeight / 2 + 160)
                    {
                        var toolBarPos = new Point(VirtualToolBarPos.X - 120, 50);
                        Canvas.SetLeft(ToolBar, VirtualToolBarPos.X - 120);
                        Canvas.SetTop(ToolBar, 50);
                        PlaceSubMenus();
                        VirtualToolBarPos = toolBarPos;
                        VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                    }
                    else
                    {
                        var toolBarPos = new Point(VirtualToolBarPos.X, 50);
                        Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                        Canvas.SetTop(ToolBar, 50);
                        PlaceSubMenus();
                        VirtualToolBarPos = toolBarPos;
                        VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                    }
                }
                else
                {
                    var toolBarPos = new Point(VirtualToolBarPos.X, 50);
                    Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                    Canvas.SetTop(ToolBar, 50);
                    PlaceSubMenus();
                    VirtualToolBarPos = toolBarPos;
                    VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                }
            }

            /// Bottom
            if (VirtualToolBarPos.Y > window.ActualHeight - (ToolBar.ActualHeight + 50))
            {
                if (VirtualToolBarPos.X > window.ActualWidth - 150)
                {
                    if (ToolBar.ActualHeight + 60 > window.ActualHeight / 2 - 160 && ToolBar.ActualHeight + 60 < window.ActualHeight / 2 + 160)
                    {
                        // The canvas gets a top 47 units above, and a left 120 units left of, the
                        // point stored in VirtualToolBarPos, so the drawn and stored positions
                        // differ after this branch.
                        var toolBarPos = new Point(VirtualToolBarPos.X, window.ActualHeight - (ToolBar.ActualHeight + 50));
                        Canvas.SetLeft(ToolBar, VirtualToolBarPos.X - 120);
                        Canvas.SetTop(ToolBar, window.ActualHeight - ToolBar.ActualHeight - 97);
                        PlaceSubMenus();
                        VirtualToolBarPos = toolBarPos;
                        VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                    }
                    else
                    {
                        // Same vertical placement as above but with X unchanged in both the canvas
                        // and the stored point.
                        var toolBarPos = new Point(VirtualToolBarPos.X, window.ActualHeight - (ToolBar.ActualHeight + 50));
                        Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                        Canvas.SetTop(ToolBar, window.ActualHeight - ToolBar.ActualHeight - 97);
                        PlaceSubMenus();
                        VirtualToolBarPos = toolBarPos;
                        VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                    }
                }
                else
                {
                    // Only Y changes: the canvas top is window height minus toolbar height minus
                    // 97, while the stored Y uses 50.
                    var toolBarPos = new Point(VirtualToolBarPos.X, window.ActualHeight - (ToolBar.ActualHeight + 50));
                    Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                    Canvas.SetTop(ToolBar, window.ActualHeight - ToolBar.ActualHeight - 97);
                    PlaceSubMenus();
                    VirtualToolBarPos = toolBarPos;
                    VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                }
            }

            // Lays out once more after all the edge rules, even when none of them moved the
            // toolbar.
            PlaceSubMenus();
        }

        private void PlaceSubMenus()
        {
            if (ToolBar == null)
                return;
            // Forces a measure and arrange pass now, so ActualWidth, ActualHeight and the canvas
            // offsets are current before the next calculation reads them.
            UpdateLayout();
        }

        private void ToolBar_TouchDown(object sender, TouchEventArgs e)
        {
            // A second finger does not take over a drag already in progress.
            if (DraggingTouchId == -1)
            {
                var p = e.GetTouchPoint(window);
                if (p == null)
                    return;
                DraggingTouchId = e.TouchDevice.Id;
                IsDragging = true;
                lastPos = p.Position;
                startDragPos = lastPos;
                // Seeds the unsnapped point from the toolbar's current canvas offsets, so the
                // deltas that follow are added to where the toolbar is drawn now.
                VirtualToolBarPos = new Point(Canvas.GetLeft(ToolBar), Canvas.GetTop(ToolBar));
            }
        }

        private void Window_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            // Listens on the whole window, so the owning touch is released wherever it lifts;
            // IsDragging is not reset here.
            if (DraggingTouchId == e.TouchDevice.Id)
            {
                DraggingTouchId = -1;
            }
        }

        /// <summary>
        /// With the default zero vector the toolbar does not move, but the snap test runs again and
        /// redraws it.
        /// </summary>
        private void SetPosition(Vector _delta = new Vector())
        {
            VirtualToolBarPos = new Point(VirtualToolBarPos.X + _delta.X, VirtualToolBarPos.Y + _delta.Y);
            VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);

            // Straight-line distance to the left dock; with threshold 56.69, dock (56.69, 440) and
            // point (90, 470), the offset (33.3, 30) has length about 44.8, so the toolbar snaps.
            var left = Point.Subtract(VirtualToolBarPos, DockLeftPos).Length;

            if (left < ThresholdToolsSnapDist)
            {
                // Only the drawn position snaps; VirtualToolBarPos keeps following the finger, so
                // dragging farther than the threshold releases the snap.
                Canvas.SetLeft(ToolBar, DockLeftPos.X);
                Canvas.SetTop(ToolBar, DockLeftPos.Y);
                toolsDockPos = ToolsViewModel.ToolsDockPos.Left;
            }
            else
            {
                Canvas.SetLeft(ToolBar, VirtualToolBarPos.X);
                Canvas.SetTop(ToolBar, VirtualToolBarPos.Y);
                toolsDockPos = ToolsViewModel.ToolsDockPos.Free;
            }

            PlaceSubMenus();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Resizes that happen before the window has been found are ignored.
            if (window != null)
                PlaceTools(true);
        }

        private void PlaceTools(bool placeTools = false)
        {
            var converter = new LengthConverter();
            // WPF converts cm at 96/2.54 units per cm, so 1.5cm is about 56.69 device-independent
            // units.
            double offsetSide = (double)converter.ConvertFrom(null, System.Globalization.CultureInfo.GetCultureInfo("en"), "1.5cm");
            if (window != null)
            {
                // Centred vertically: with window height 1080 and toolbar height 200, Y is 440.
                DockLeftPos = new Point(offsetSide, window.ActualHeight * 0.5 - ToolBar.ActualHeight * 0.5);
                DockRightPos = new Point(window.ActualWidth - (offsetSide + ToolBar.ActualWidth), window.ActualHeight * 0.5 - ToolBar.ActualHeight * 0.5);

                if (placeTools)
                {
                    // Any state other than Left, including Free, sends the toolbar to the right
                    // dock.
                    if (toolsDockPos == ToolsViewModel.ToolsDockPos.Left)
                    {
                        VirtualToolBarPos = DockLeftPos;
                        VirtualToolBarBotPos = new Point(VirtualToolBarPos.X, VirtualToolBarPos.Y + ToolBar.ActualHeight);
                        startDragPos = VirtualToolBarPos;
                        Canvas.SetTop(ToolBar, DockLeftPos.Y);
                        Canvas.SetLeft(ToolBar, DockLeftPos.X);
                    }
                    else
                    {
                        VirtualToolBarPos = DockRightPos;
                        startDragPos = VirtualToolBarPos;
                        Canvas.SetTop(ToolBar, DockRightPos.Y);
                        Canvas.SetLeft(ToolBar, DockRightPos.X);
                    }
                }

                // Runs the snap test on the new point: the left dock is at distance 0 and stays
                // Left, while the right dock normally lies beyond the threshold, so toolsDockPos
                // becomes Free and later resizes keep choosing the right dock. This call also
                // recomputes VirtualToolBarBotPos, which the right branch does not set.
                SetPosition();
            }

            PlaceSubMenus();
        }

        bool initComplete = false;
        private void ConferenceToolbarView_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree; the guard keeps
            // handlers from being attached twice.
            if (initComplete == true)
                return;
            initComplete = true;

            var converter = new LengthConverter();
            ThresholdToolsSnapDist = (double)converter.ConvertFrom(null, System.Globalization.CultureInfo.GetCultureInfo("en"), "1.5cm");

            // Manipulation events are raised only for elements with manipulation enabled.
            ToolBar.IsManipulationEnabled = true;
            ToolBar.ManipulationInertiaStarting += ToolBar_ManipulationInertiaStarting;
            ToolBar.ManipulationStarting += ToolBar_ManipulationStarting;
            ToolBar.ManipulationDelta += ToolBar_ManipulationDelta;
            ToolBar.ManipulationCompleted += ToolBar_ManipulationCompleted;
            ToolBar.TouchDown += ToolBar_TouchDown;
            if (window == null)
            {
                window = VisualUtility.FindVisualParent<Window>(this);
                if (window != null)
                {
                    window.SizeChanged += Window_SizeChanged;
                    window.PreviewTouchUp += Window_PreviewTouchUp;
                }
            }
            var settings = Locator.Current.GetService<PlayerSettings>();

            // Runs after the window lookup so the docks can be computed from the window size; if
            // no window was found, only layout is refreshed.
            PlaceTools(true);
        }

        private void ConferenceToolbarView_Unloaded(object sender, RoutedEventArgs e)
        {

        }

    }
}
