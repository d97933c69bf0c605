using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Events;
using Fennedor.Reactiv.Controls.Helpers;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services;
using Fennedor.Views;
using Splat;
using ReactiveUI;
using Vector = System.Windows.Vector;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for PageView.xaml
    /// </summary>
    public partial class PageView : UserControl, IDisposable
    {
        /// <summary>
        /// Set in the constructor and cleared to null in Dispose; OnManipulationDeltaAsync returns
        /// early once it is null.
        /// </summary>
        public PageViewModel ViewModel { get; private set; }
        /// <summary>
        /// Taken from the DataContext of the nearest parent UserControl in PageView_Loaded and null
        /// until then. Its ChosenPage, ResizePageId, IsResizing and IsAnyAdornerTouched hold the
        /// state that every page in the same pagination view reads and writes.
        /// </summary>
        private PaginationViewModel ParentGrid;

        public int TouchId { get; set; } = -1;

        /// <summary>
        /// Holds every Rx subscription and the ConfirmDeletePage handler registration, so one
        /// Dispose call detaches the control from all of them.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// The stroke thickness from XAML, read once before ScaleOutline first changes it;
        /// ScaleOutline always divides this base value, so repeated zoom changes don't build on
        /// each other.
        /// </summary>
        private double baseOutlineWidth;
        private SolidColorBrush outlineColor_LightTheme;
        private SolidColorBrush outlineColor_DarkTheme;
        private SolidColorBrush inactiveBg;
        private SolidColorBrush activeBg;
        /// <summary>
        /// Created the first time BounceSelectedContents runs and reused by later bounces.
        /// </summary>
        private ExponentialEase vectorAnimEase;

        /// <summary>
        /// The container zoom last reported by ScribbleContainerScaleChangedEvent. Touch deltas
        /// arrive in screen units and are divided by this to get canvas units: at scale 2, a
        /// 40-unit finger move shifts the page 20 canvas units.
        /// </summary>
        private double currentContainerScale = 1.0;

        /// <summary>
        /// Written by OnTouchMove as the touch point minus half the page size, i.e. the top-left
        /// that would centre the page under the finger.
        /// </summary>
        private Point PagePos;
        /// <summary>
        /// Position of the touch inside this page at the moment a resize handle was pressed.
        /// </summary>
        private Point startPoint;
        /// <summary>
        /// Canvas position when the manipulation began; BounceSelectedContents animates back to it,
        /// and each bounce resets it to the page's current spot.
        /// </summary>
        private double originalTopLeftX;
        private double originalTopLeftY;
        private ToolsViewModel tools;
        /// <summary>
        /// Keeps DeleteWithPrompt from opening a second popup while one is showing, since both
        /// MouseUp and StylusUp call it.
        /// </summary>
        private bool deleteInProgress = false;
        /// <summary>
        /// containerScale is the container zoom at creation time, used to set the outline thickness
        /// before the first scale message arrives.
        /// </summary>
        public PageView(PageViewModel viewModel, double containerScale)
        {
            this.InitializeComponent();

            // The inactive background is fully transparent and the active one is black at alpha
            // 50; the two outline brushes share the same grey and differ only in alpha, 150 for
            // light and 250 for dark.
            inactiveBg = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            activeBg = new SolidColorBrush(Color.FromArgb(50, 0, 0, 0));
            outlineColor_LightTheme = new SolidColorBrush(Color.FromArgb(150, 100, 100, 100));
            outlineColor_DarkTheme = new SolidColorBrush(Color.FromArgb(250, 100, 100, 100));

            // WhenAnyValue emits the current IsDarkTheme value on subscribe, so the outline gets a
            // themed stroke straight away and again on every theme change.
            Splat.Locator.Current.GetService<PlayerSettings>()
                .WhenAnyValue(x => x.IsDarkTheme)
                .Subscribe(isDark =>
                {
                    if (isDark)
                    {
                        PageOutline.Stroke = outlineColor_DarkTheme;
                    }
                    else
                    {
                        PageOutline.Stroke = outlineColor_LightTheme;
                    }

                }).DisposeWith(disposables);

            ViewModel = viewModel;
            // Setting DataContext lets the XAML bindings reach the view model and is what
            // DeleteWithPrompt reads back.
            DataContext = viewModel;

            this.Unloaded += PageView_Unloaded;
            this.Loaded += PageView_Loaded;
            // The tools view model is kept in a field because the handle touch-down handlers check
            // its AddingPaginationPageEnabled flag.
            tools = Splat.Locator.Current.GetService<ToolsViewModel>();

            // While pagination is selected the page gets the dimmed background, a fully opaque
            // outline, and rows that give PageIGRow2 all the height; when it is deselected only
            // the background and outline opacity revert, and the row heights stay as they were.
            tools.WhenAnyValue(x => x.PaginationSelected).Subscribe(x =>
            {
                if (x)
                {
                    PageBackground.Background = activeBg;
                    PageOutline.Opacity = 1;
                    PageIGRow1.Height = new GridLength(0, GridUnitType.Star);
                    PageIGRow2.Height = new GridLength(2, GridUnitType.Star);
                }
                else
                {
                    PageBackground.Background = inactiveBg;
                    PageOutline.Opacity = 0.5;

                }
            }).DisposeWith(disposables);

            // Must be read before ScaleOutline writes StrokeThickness, or the base would already
            // be scaled.
            baseOutlineWidth = PageOutline.StrokeThickness;
            currentContainerScale = containerScale;
            ScaleOutline(currentContainerScale);
            // Scale messages are moved onto the UI thread because the handler changes visuals and
            // calls UpdateLayout.
            MessageBus.Current
            .Listen<ScribbleContainerScaleChangedEvent>()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe((e) =>
            {
                currentContainerScale = e.Scale;
                ScaleOutline(currentContainerScale);
                var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();
                var scaleFactor = playerSettings.UIScaleFactor;


                // Hands all eight handle viewboxes and the new container scale to
                // ResizeButtonHelper each time the zoom changes.
                ResizeButtonHelper.CounterScaleResizeButtons(
                TopLeftViewbox,
                TopRightViewbox,
                BottomLeftViewbox,
                BottomRightViewbox,
                currentContainerScale,
                0.5,
                CenterLeftViewbox,
                CenterRightViewbox,
                CenterTopViewbox,
                CenterBottomViewbox);

                // Passes e.Scale, but UpdateDeleteAndHintScale uses ParentGrid.SheetScale instead
                // whenever that is positive, so e.Scale only counts before Loaded has set
                // ParentGrid.
                UpdateDeleteAndHintScale(e.Scale);

            }).DisposeWith(disposables);


            // Each time the top-right resize cursor changes, the cursors of all eight handles are
            // set again.
            AppInfo.Instance.WhenAnyValue(x => x.ResizeTopRightCursor)
                .Subscribe(x =>
                {
                    ResizeButtonHelper.SetResizeButtonCursors(
                        TopLeftViewbox,
                        TopRightViewbox,
                        BottomLeftViewbox,
                        BottomRightViewbox,
                        CenterLeftViewbox,
                        CenterRightViewbox,
                        CenterTopViewbox,
                        CenterBottomViewbox,
                        0);

                }).DisposeWith(disposables);
        }

        /// <summary>
        /// Runs once the control is in the visual tree, which FindParent needs in order to walk up
        /// to the pagination view; everything below uses ParentGrid.
        /// </summary>
        private void PageView_Loaded(object sender, RoutedEventArgs e)
        {
            ParentGrid = this.FindParent<UserControl>()?.DataContext as PaginationViewModel;

            double actualScale = Splat.Locator.Current.GetService<PlayerSettings>().UIScaleFactor;
            // The handle target is 50 units times the UI scale factor, and dividing by SheetScale
            // turns it into layout size: with UIScaleFactor 1.5 and SheetScale 0.5 the target is
            // 75 and each handle becomes 150 wide and tall.
            double targetScreenSize = 50.0 * actualScale;

            TopRightViewbox.Width = targetScreenSize / ParentGrid.SheetScale;
            TopRightViewbox.Height = targetScreenSize / ParentGrid.SheetScale;

            // Negative margins of half the handle width push each handle half outside the page
            // edge so it sits across the corner or side; for a 150-wide handle that is -75 on the
            // top and right. Every margin below uses TopRightViewbox.Width because all handles get
            // the same size.
            TopRightViewbox.Margin = new Thickness(0, -0.5 * TopRightViewbox.Width, -0.5 * TopRightViewbox.Width, 0);

            TopLeftViewbox.Width = targetScreenSize / ParentGrid.SheetScale;
            TopLeftViewbox.Height = targetScreenSize / ParentGrid.SheetScale;
            TopLeftViewbox.Margin = new Thickness(-0.5 * TopRightViewbox.Width, -0.5 * TopRightViewbox.Width, 0, 0);

            BottomRightViewbox.Width = targetScreenSize / ParentGrid.SheetScale;
            BottomRightViewbox.Height = targetScreenSize / ParentGrid.SheetScale;

            BottomRightViewbox.Margin = new Thickness(0, 0, -0.5 * TopRightViewbox.Width, -0.5 * TopRightViewbox.Width);

            BottomLeftViewbox.Width = targetScreenSize / ParentGrid.SheetScale;
            BottomLeftViewbox.Height = targetScreenSize / ParentGrid.SheetScale;

            BottomLeftViewbox.Margin = new Thickness(-0.5 * TopRightViewbox.Width, 0, 0, -0.5 * TopRightViewbox.Width);

            CenterLeftViewbox.Width = targetScreenSize / ParentGrid.SheetScale;
            CenterLeftViewbox.Height = targetScreenSize / ParentGrid.SheetScale;
            CenterLeftViewbox.Margin = new Thickness(-0.5 * TopRightViewbox.Width, 0, 0, 0);

            CenterRightViewbox.Width = targetScreenSize / ParentGrid.SheetScale;
            CenterRightViewbox.Height = targetScreenSize / ParentGrid.SheetScale;

            CenterRightViewbox.Margin = new Thickness(0, 0, -0.5 * TopRightViewbox.Width, 0);

            CenterTopViewbox.Width = targetScreenSize / ParentGrid.SheetScale;
            CenterTopViewbox.Height = targetScreenSize / ParentGrid.SheetScale;

            CenterTopViewbox.Margin = new Thickness(0, -0.5 * TopRightViewbox.Width, 0, 0);

            CenterBottomViewbox.Width = targetScreenSize / ParentGrid.SheetScale;
            CenterBottomViewbox.Height = targetScreenSize / ParentGrid.SheetScale;
            CenterBottomViewbox.Margin = new Thickness(0, 0, 0, -0.5 * TopRightViewbox.Width);

            // The delete button and edit hint are sized from the same SheetScale as the handles.
            UpdateDeleteAndHintScale(ParentGrid.SheetScale);

            // Sets the z-order once now, and the subscription below keeps it equal to the view
            // model's ZIndex afterwards.
            System.Windows.Controls.Panel.SetZIndex(this, ViewModel.ZIndex);
            ViewModel?.WhenAnyValue(x => x.ZIndex).Subscribe(x =>
            {
                Panel.SetZIndex(this, x);
            }).DisposeWith(disposables);


            // Answers the view model's delete confirmation with an OK/Cancel popup centred on the
            // delete button; only OK gives true, and any other result, such as cancel, gives
            // false.
            ViewModel.ConfirmDeletePage.RegisterHandler(async interaction =>
            {
                var test = new PopupMessageBox
                {
                    Title = LocalizationProviderHelper.GetLocalizedValue<string>("Delete"),
                    UseButtonIcons = true,
                    MessageBoxButtons = StandardMessageBoxButton.OKCancel,
                    Placement = PlacementMode.Center,
                    PlacementTarget = DeletePageViewBox
                };

                var result = await test.ShowAsync();

                if (result != StandardMessageBoxResult.OK)
                {
                    interaction.SetOutput(false);
                    return;
                }

                interaction.SetOutput(true);
            }).DisposeWith(disposables);

        }

        /// <summary>
        /// Keeps the outline the same thickness on screen by dividing the base width by the zoom,
        /// with a floor of 1: base 2 at scale 4 gives 0.5, raised to 1. The negative margin of half
        /// the stroke lets the outline grow outward around the page, and UpdateLayout applies the
        /// new size right away.
        /// </summary>
        public void ScaleOutline(double currentContainerScale)
        {
            double newStrokeThickness = baseOutlineWidth / currentContainerScale;

            PageOutline.StrokeThickness = Math.Max(newStrokeThickness, 1);
            double expandBy = PageOutline.StrokeThickness * 0.5;
            PageOutline.Margin = new Thickness(-expandBy);

            UpdateLayout();
        }

        /// <summary>
        /// Returns 0 when PageOutline has not been created yet.
        /// </summary>
        public double OutlineStroke
        {
            get
            {
                return PageOutline?.StrokeThickness ?? 0;
            }
        }
        /// <summary>
        /// scale is only a fallback; a positive ParentGrid.SheetScale replaces it. Example:
        /// UIScaleFactor 1 and SheetScale 0.5 give a 150-wide hint, an 80-wide delete button and
        /// top and right margins of 60.
        /// </summary>
        private void UpdateDeleteAndHintScale(double scale)
        {
            if (ParentGrid != null && ParentGrid.SheetScale > 0)
            {
                scale = ParentGrid.SheetScale;
            }

            double actualScale = Splat.Locator.Current.GetService<PlayerSettings>().UIScaleFactor;
            editHintViewBox.Width = 75.0 * actualScale / scale;
            DeletePageViewBox.Width = 40.0 * actualScale / scale;
            DeletePageViewBox.Margin = new Thickness(0, 30.0 * actualScale / scale, 30.0 * actualScale / scale, 0);
        }


        /// <summary>
        /// Outlines the page with the theme's PrimaryHueMidBrush and turns off hit testing, so the
        /// page ignores input until Deselect turns it back on.
        /// </summary>
        public void Select()
        {
            PageOutline.Stroke = FindResource("PrimaryHueMidBrush") as SolidColorBrush;
            IsHitTestVisible = false;
        }

        /// <summary>
        /// Always sets the light-theme brush; the theme subscription sets the dark brush again only
        /// when IsDarkTheme changes.
        /// </summary>
        public void Deselect()
        {
            PageOutline.Stroke = outlineColor_LightTheme;
            IsHitTestVisible = true;
        }
        /// <summary>
        /// Subscriptions are not released on unload; Dispose does that.
        /// </summary>
        private void PageView_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Wraps the touch in ReactivPointerArgs so touch and pointer input share the logic in
        /// OnPointerDown.
        /// </summary>
        protected override void OnTouchDown(TouchEventArgs e)
        {
            OnPointerDown(new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Makes this the chosen page, shows its adorners and, unless a handle owns the gesture,
        /// sets ParentGrid.IsResizing, which OnTouchMove and OnManipulationDeltaAsync require
        /// before moving anything.
        /// </summary>
        protected void OnPointerDown(ReactivPointerArgs e)
        {
            if (ParentGrid == null)
            {
                return;
            }

            ViewModel?.SelectPage();

            // -5 is the value the bottom-fling path puts into ChosenPage before offering a delete;
            // in that case this page simply becomes the chosen one.
            if (ParentGrid.ChosenPage == -5)
            {
                ParentGrid.ChosenPage = ViewModel.PageId;
                ViewModel.AdornerVis = true;
                PageIGRow1.Height = new GridLength(1, GridUnitType.Star);
                PageIGRow2.Height = new GridLength(1, GridUnitType.Star);
            }
            else if (ParentGrid.ChosenPage != ViewModel.PageId)
            {
                // Another page was chosen, so the adorners and row heights of every child on the
                // parent Canvas are reset; each child is cast to PageView.
                foreach (var item in this.FindParent<Canvas>().Children)
                {
                    (item as PageView).ViewModel.AdornerVis = false;
                    (item as PageView).PageIGRow1.Height = new GridLength(0, GridUnitType.Star);
                    (item as PageView).PageIGRow2.Height = new GridLength(2, GridUnitType.Star);
                }

                ParentGrid.ChosenPage = ViewModel.PageId;
                ViewModel.AdornerVis = true;
                // Equal star rows give PageIGRow1 and PageIGRow2 half the height each.
                PageIGRow1.Height = new GridLength(1, GridUnitType.Star);
                PageIGRow2.Height = new GridLength(1, GridUnitType.Star);
            }

            // A positive ResizePageId means a handle touch owns the gesture, so moving is not
            // started.
            if (ParentGrid.ResizePageId > 0)
            {
                return;
            }

            var toolsVM = Splat.Locator.Current.GetService<ToolsViewModel>();

            // A right mouse press selects the page but does not start a move.
            if (e.PointerType == ReactivPointerArgs.EventType.Mouse && e.RightButton == MouseButtonState.Pressed)
            {
                return;
            }

            // A move starts only when no handle is held and the add-page tool is off.
            if (!ParentGrid.IsAnyAdornerTouched && !toolsVM.AddingPaginationPageEnabled)
            {
                ParentGrid.IsResizing = true;
            }
        }

        /// <summary>
        /// Runs the same checks as the manipulation path, then records in PagePos the top-left that
        /// would centre the page under the finger, measured in the parent UserControl.
        /// </summary>
        protected override void OnTouchMove(TouchEventArgs e)
        {
            if (ParentGrid == null)
            {
                return;
            }
            if (ParentGrid.IsAnyAdornerTouched)
            {
                return;
            }
            if (!ParentGrid.IsResizing)
            {
                return;
            }

            if (ParentGrid.ResizePageId > 0)
            {
                return;
            }


            var canvas = this.FindParent<UserControl>();
            var point = e.TouchDevice.GetTouchPoint(canvas);
            if (point == null) return;

            PagePos = point.Position;

            PagePos.Y = PagePos.Y - (this.Height / 2.0);
            PagePos.X = PagePos.X - (this.Width / 2.0);
        }

        /// <summary>
        /// Clears ResizePageId to -1 so the next handle touch can claim it; IsAnyAdornerTouched and
        /// IsResizing are left as they are.
        /// </summary>
        protected override void OnTouchUp(TouchEventArgs e)
        {
            if (ParentGrid == null)
            {
                return;
            }

            ParentGrid.ResizePageId = -1;
        }
        /// <summary>
        /// The view model is disposed and set to null before the subscriptions, so a manipulation
        /// still in progress hits the null check in OnManipulationDeltaAsync and stops.
        /// </summary>
        public void Dispose()
        {
            ViewModel.Dispose();
            ViewModel = null;
            disposables.Dispose();
        }

        /// <summary>
        /// Makes the parent UserControl the manipulation container so deltas come in its
        /// coordinates, and stores the start position that a bounce returns to.
        /// </summary>
        protected void OnManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            UserControl canvas = this.FindParent<UserControl>();

            if (canvas == null) { return; }

            e.ManipulationContainer = canvas;

            originalTopLeftX = Canvas.GetLeft(this);
            originalTopLeftY = Canvas.GetTop(this);
        }

        protected void OnManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {
            // The user now arrived at a velocity where they are moving their finger
            // fast enough such that in order to create the illusion that the object is "following" their finger
            // as they pan, we should handle these events that ask the container to slow down.
            // If we don't do this, then the manipulation will likely seem like it is lagging behind
            // as it tries to keep up or completely out of sync if we are far enough behind.

            e.TranslationBehavior.DesiredDeceleration = 1.0 / 1100.0;

            // the rotation and expansion should ease out almost immediately
            e.RotationBehavior.DesiredDeceleration = 180.0 / (1000.0);
            e.ExpansionBehavior.DesiredDeceleration = 960.0 / (1000.0);
        }

        /// <summary>
        /// Moves the chosen page by each manipulation delta, but only when it is the chosen page,
        /// IsResizing is set and no handle owns the gesture. The handler is async because the edge
        /// cases await a bounce or a delete prompt; e.Complete is called before each await so the
        /// manipulation and its inertia stop first.
        /// </summary>
        protected async void OnManipulationDeltaAsync(object sender, ManipulationDeltaEventArgs e)
        {
            if (ViewModel == null)
            {
                return;
            }

            if (ParentGrid == null)
            {
                return;
            }

            if (ParentGrid.ResizePageId > 0)
            {
                return;
            }

            if (ParentGrid.IsAnyAdornerTouched)
            {
                return;
            }

            if (!ParentGrid.IsResizing)
            {
                return;
            }

            if (ParentGrid.ChosenPage != ViewModel.PageId)
            {
                return;
            }

            // determine out the canvas
            var container = this.FindParent<UserControl>() as PaginationView;
            // The pagination view is the page's parent and the ScribbleSheet its grandparent; the
            // sheet's ScrollViewer gives the visible area the corners are checked against.
            var actualWorkArea = this.FindParent<UserControl>().FindParent<UserControl>() as ScribbleSheet;

            if (container == null) { return; }
            if (actualWorkArea == null) { return; }

            // determine the next panning location, without looking at whether is violates the canvas size limits
            double nextCanvasLocationX = Canvas.GetLeft(this) + (e.DeltaManipulation.Translation.X / currentContainerScale);
            double nextCanvasLocationY = Canvas.GetTop(this) + (e.DeltaManipulation.Translation.Y / currentContainerScale);

            double nextCanvasRight = Canvas.GetLeft(this) + this.Width + (e.DeltaManipulation.Translation.X / currentContainerScale);
            double nextCanvasTop = nextCanvasLocationY;

            double nextCanvasBottom = Canvas.GetTop(this) + this.Height + (e.DeltaManipulation.Translation.Y / currentContainerScale);
            double nextCanvasLeft = nextCanvasLocationX;

            // determine out the edges of the canvas after the next translation (but before correcting for size limits)
            Point tLRelativeToScribbleSheet = container.TranslatePoint(new Point(nextCanvasLocationX, nextCanvasLocationY), actualWorkArea.ScrollViewer);
            Point tRRelativeToScribbleSheet = container.TranslatePoint(new Point(nextCanvasRight, nextCanvasTop), actualWorkArea.ScrollViewer);
            Point bLRelativeToScribbleSheet = container.TranslatePoint(new Point(nextCanvasLeft, nextCanvasBottom), actualWorkArea.ScrollViewer);
            Point bRRelativeToScribbleSheet = container.TranslatePoint(new Point(nextCanvasRight, nextCanvasBottom), actualWorkArea.ScrollViewer);

            // Set by any edge case that has already placed the page, so the plain translation at
            // the end doesn't run as well.
            bool skip = false;

            // adjust the bounds to keep the page inside the work area
            if (tLRelativeToScribbleSheet.X < 0)
            {//off panel to the left
                // Past the left edge: if inertia has carried even the right edge out of view, the
                // fling stops and the page animates back; otherwise, if the new canvas X would be
                // negative, the page keeps its position for this delta.
                if (e.IsInertial && tRRelativeToScribbleSheet.X < 0)
                {//is moving left at high speed
                    e.Complete();

                    // After the bounce the start position is reset to where the page ended up, so
                    // a later bounce returns there.
                    await BounceSelectedContents();
                    originalTopLeftX = Canvas.GetLeft(this);
                    originalTopLeftY = Canvas.GetTop(this);
                    skip = true;
                    ParentGrid.ReadyToCancelIsResizing = false;
                }
                else if (nextCanvasLocationX < 0)
                {
                    // Setting Left to its own value keeps the page in place; only this delta is
                    // dropped.
                    Canvas.SetLeft(this, Canvas.GetLeft(this));
                    skip = true;
                    ParentGrid.ReadyToCancelIsResizing = false;
                }
            }

            // Past the top: a fling that takes the bottom-left corner above view too is bounced
            // back, and otherwise a negative canvas Y holds the page.
            if (tLRelativeToScribbleSheet.Y < 0)
            {
                //off screen top
                if (e.IsInertial && bLRelativeToScribbleSheet.Y < 0)
                {
                    //moving up at high speed
                    e.Complete();

                    await BounceSelectedContents();
                    originalTopLeftX = Canvas.GetLeft(this);
                    originalTopLeftY = Canvas.GetTop(this);
                    skip = true;
                    ParentGrid.ReadyToCancelIsResizing = false;
                }
                else if (nextCanvasLocationY < 0)
                {
                    Canvas.SetTop(this, Canvas.GetTop(this));
                    skip = true;
                    ParentGrid.ReadyToCancelIsResizing = false;
                }
            }

            // Past the right edge: a fling with the left edge also past view is bounced back;
            // otherwise the page holds when its right edge would pass the pagination view's
            // ActualWidth, not the sheet's.
            if (tRRelativeToScribbleSheet.X > actualWorkArea.ActualWidth)
            {
                if (e.IsInertial && tLRelativeToScribbleSheet.X > actualWorkArea.ActualWidth)
                {
                    //moving right at high speed
                    e.Complete();

                    await BounceSelectedContents();
                    originalTopLeftX = Canvas.GetLeft(this);
                    originalTopLeftY = Canvas.GetTop(this);
                    skip = true;
                    ParentGrid.ReadyToCancelIsResizing = false;
                }
                else if (nextCanvasRight > container.ActualWidth)
                {
                    Canvas.SetLeft(this, Canvas.GetLeft(this));
                    skip = true;
                    ParentGrid.ReadyToCancelIsResizing = false;
                }
            }

            // Past the bottom there are three cases in order. A fling that puts the middle of the
            // left edge at or below the sheet's height, i.e. at least half the page out of view,
            // offers a delete: top 500 and bottom 900 against height 600 give a middle of 700,
            // which counts. Then a fling with the top also out of view bounces, and a bottom
            // beyond the pagination view holds.
            if (bLRelativeToScribbleSheet.Y > actualWorkArea.ActualHeight)
            {
                //off screen bottom
                if (e.IsInertial && (((bLRelativeToScribbleSheet.Y - tLRelativeToScribbleSheet.Y) * 0.5) + tLRelativeToScribbleSheet.Y) >= actualWorkArea.ActualHeight)
                {
                    //moving down and will take more than half of page off screen
                    e.Complete();
                    //a delete might occur

                    var c = this.FindParent<UserControl>() as PaginationView;
                    var svc = Splat.Locator.Current.GetService<IStandardMessageBoxService>();
                    // Clears the chosen page before the prompt; OnPointerDown treats -5 as having
                    // no chosen page.
                    ParentGrid.ChosenPage = -5;
                    // When DeletePageWithPrompt returns false the page is animated back to where
                    // the drag began.
                    if (!await c.DeletePageWithPrompt(ViewModel.PageId))
                    {
                        await BounceSelectedContents();
                        originalTopLeftX = Canvas.GetLeft(this);
                        originalTopLeftY = Canvas.GetTop(this);
                        skip = true;
                        ParentGrid.ReadyToCancelIsResizing = false;
                    }
                }
                else if (e.IsInertial && tLRelativeToScribbleSheet.Y > actualWorkArea.ActualHeight)
                {
                    //moving down at high speed
                    e.Complete();

                    await BounceSelectedContents();
                    originalTopLeftX = Canvas.GetLeft(this);
                    originalTopLeftY = Canvas.GetTop(this);
                    skip = true;
                    ParentGrid.ReadyToCancelIsResizing = false;
                }
                else if (nextCanvasBottom > container.ActualHeight)
                {
                    Canvas.SetTop(this, Canvas.GetTop(this));
                    skip = true;
                    ParentGrid.ReadyToCancelIsResizing = false;
                }
            }

            // No edge case applied, so the page moves by the delta converted to canvas units.
            if (!skip)
            {
                TranslatePage(e.DeltaManipulation.Translation.X / currentContainerScale, e.DeltaManipulation.Translation.Y / currentContainerScale);
            }
        }



        /// <summary>
        /// Removes the cursor override that the handle touch-down handlers set; the default null
        /// argument lets it be called without event data.
        /// </summary>
        protected void OnManipulationCompleted(object sender, ManipulationCompletedEventArgs e = null)
        {
            //"Waiting" Mouse icon not required, as this is a touch App
            Mouse.OverrideCursor = null;
        }


        private void PageSelector_TouchUp(object sender, TouchEventArgs e)
        {
        }

        /// <summary>
        /// Marking the touch handled stops it from bubbling to ancestor handlers that skip handled
        /// events, so pressing the selector only selects the page.
        /// </summary>
        private void PageSelector_TouchDown(object sender, TouchEventArgs e)
        {
            e.Handled = true;
            ViewModel.SelectPage();
        }
        /// <summary>
        /// Adds the offset to the Canvas position and maps the result through the LayoutTransform
        /// matrix, or through identity when there is none or it is not a MatrixTransform. When both
        /// scale and origin are given, the page's Width and Height are also multiplied by the
        /// scale.
        /// </summary>
        public void TranslatePage(double x, double y, Vector? scale = null, Point? origin = null)
        {
            MatrixTransform wTransform = LayoutTransform as MatrixTransform;
            Matrix m = (wTransform == null) ? Matrix.Identity : wTransform.Matrix;

            if (scale != null && origin != null)
            {
                //check if exceeding lower limit
                if (CheckMinimumScale(scale.Value))
                {
                    if (scale.Value.X < 1)
                    {
                        scale = new Vector(1, 1);
                    }
                }

                m.ScaleAt(scale.Value.X, scale.Value.Y, origin.Value.X, origin.Value.Y);

                Width = Width * scale.Value.X;
                Height = Height * scale.Value.Y;

            }

            Point nextPoint = new Point(Canvas.GetLeft(this) + x, Canvas.GetTop(this) + y);
            Point transformedPoint = m.Transform(nextPoint);

            Canvas.SetLeft(this, transformedPoint.X);
            Canvas.SetTop(this, transformedPoint.Y);
        }

        /// <summary>
        /// Returns true when either scaled dimension would be at or below the minimum. The minimum
        /// is the helper constant divided by the container zoom, so it stays the same size on
        /// screen.
        /// </summary>
        private bool CheckMinimumScale(Vector scale)
        {
            double pageMinSize = ResizeButtonHelper.MINIMUMPAGINATIONPAGESIZE / currentContainerScale;
            if (this.Width * scale.X > pageMinSize && this.Height * scale.Y > pageMinSize)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a rect only when Left, Right, Top and Bottom are all set and non-negative; an
        /// unset attached value is NaN, and NaN &gt;= 0 is false, so in that case the result is
        /// Rect.Empty.
        /// </summary>
        public Rect GetBounds()
        {
            double left = Canvas.GetLeft(this);
            double right = Canvas.GetRight(this);
            double top = Canvas.GetTop(this);
            double bottom = Canvas.GetBottom(this);

            if (left >= 0 && right >= 0 && top >= 0 && bottom >= 0)
            {
                return new Rect(left, top, this.Width, this.Height);
            }

            return Rect.Empty;
        }

        /// <summary>
        /// Works on the given element, not this page: its top-left in its visual parent's
        /// coordinates, with its RenderSize.
        /// </summary>
        public Rect GetRelativeRect(UIElement element)
        {
            UIElement parent = VisualTreeHelper.GetParent(element) as UIElement;
            Point p1 = element.TranslatePoint(new Point(0, 0), parent);

            return new Rect(p1, element.RenderSize);
        }

        /// <summary>
        /// Animates the page from its current spot back to originalTopLeft over 350 ms with an
        /// exponential ease. The animation drives PageVectorAnim, and each new value is turned into
        /// a relative TranslatePage call, so the move goes through the same transform path as
        /// dragging. The method awaits a fixed 350 ms delay rather than the Completed event.
        /// </summary>
        private async Task BounceSelectedContents()
        {
            int animationMilliseconds = 350;

            Vector currentLocationVector = new Vector(Canvas.GetLeft(this), Canvas.GetTop(this));
            VectorAnimation vecAnim = new VectorAnimation(currentLocationVector, new Vector(originalTopLeftX, originalTopLeftY), new Duration(TimeSpan.FromMilliseconds(animationMilliseconds)), FillBehavior.HoldEnd);


            if (vectorAnimEase == null)
            {
                vectorAnimEase = new ExponentialEase();
            }
            vecAnim.EasingFunction = vectorAnimEase;

            EventHandler completedHandler = null;
            IDisposable animDispose = null;

            // The handler is assigned inside the expression so it can remove itself, and it ends
            // the property subscription when the animation finishes.
            vecAnim.Completed += completedHandler = async (e, o) =>
            {
                vecAnim.Completed -= completedHandler;
                animDispose?.Dispose();
                await Task.Delay(20);
            };


            // Each animated value becomes a step from the last one, so the page ends up moved by
            // the full distance no matter how many frames run.
            animDispose = this.WhenAnyValue(x => x.PageVectorAnim).Subscribe(AnimationVector =>
            {
                Vector delta = AnimationVector - currentLocationVector;
                TranslatePage(delta.X, delta.Y);

                currentLocationVector = AnimationVector;
            });


            BeginAnimation(PageVectorAnimProperty, vecAnim);

            await Task.Delay(animationMilliseconds);
        }

        /// <summary>
        /// A Vector dependency property gives VectorAnimation something to animate, since
        /// Canvas.Left and Canvas.Top are separate values.
        /// </summary>
        public System.Windows.Vector PageVectorAnim
        {
            get { return (System.Windows.Vector)GetValue(PageVectorAnimProperty); }
            set { SetValue(PageVectorAnimProperty, value); }
        }

        // Using a DependencyProperty as the backing store for PageVectorAnim.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty PageVectorAnimProperty =
            DependencyProperty.Register("PageVectorAnim", typeof(System.Windows.Vector), typeof(PageView));

        public bool Selected { get; private set; }

        /// <summary>
        /// Each handle touch-down follows the same steps: it returns if ParentGrid is missing,
        /// another handle is held or the add-page tool is on. Otherwise it marks a handle as held,
        /// records this touch device's id in ResizePageId when no id is stored yet, and records the
        /// touch point. It then sets its flag on the view model, calls ResizePage and shows the
        /// matching resize cursor.
        /// </summary>
        private void BottomRightAdorner_TouchDown(object sender, TouchEventArgs e)
        {
            if (ParentGrid == null)
            {
                return;
            }

            if (ParentGrid.IsAnyAdornerTouched)
            {
                return;
            }

            if (tools != null && tools.AddingPaginationPageEnabled)
            {
                return;
            }

            TouchPoint point = e.TouchDevice.GetTouchPoint(this);

            if (point == null)
            {
                return;
            }

            ParentGrid.IsAnyAdornerTouched = true;
            // ResizePageId below zero means no touch has claimed resizing yet, so the first one
            // keeps it until OnTouchUp clears it.
            if (ParentGrid.ResizePageId < 0)
            {
                ParentGrid.ResizePageId = e.TouchDevice.Id;
            }
            startPoint = point.Position;

            ViewModel.IsBottomRightTouched = true;
            ViewModel.ResizePage();

            Mouse.OverrideCursor = AppInfo.Instance.ResizeBtmRightCursor;
        }

        /// <summary>
        /// Same steps as BottomRightAdorner_TouchDown, with the bottom-left flag and cursor.
        /// </summary>
        private void BottomLeftAdorner_TouchDown(object sender, TouchEventArgs e)
        {
            if (ParentGrid == null)
            {
                return;
            }

            if (ParentGrid.IsAnyAdornerTouched)
            {
                return;
            }

            if (tools != null && tools.AddingPaginationPageEnabled)
            {
                return;
            }

            TouchPoint point = e.TouchDevice.GetTouchPoint(this);
            if (point == null)
            {
                return;
            }

            ParentGrid.IsAnyAdornerTouched = true;
            if (ParentGrid.ResizePageId < 0)
            {
                ParentGrid.ResizePageId = e.TouchDevice.Id;
            }
            startPoint = point.Position;

            ViewModel.IsBottomLeftTouched = true;
            ViewModel.ResizePage();
            Mouse.OverrideCursor = AppInfo.Instance.ResizeBtmLeftCursor;
        }

        /// <summary>
        /// Same steps as BottomRightAdorner_TouchDown, with the top-right flag and cursor.
        /// </summary>
        private void TopRightAdorner_TouchDown(object sender, TouchEventArgs e)
        {
            if (ParentGrid == null)
            {
                return;
            }

            if (ParentGrid.IsAnyAdornerTouched)
            {
                return;
            }

            if (tools != null && tools.AddingPaginationPageEnabled)
            {
                return;
            }

            TouchPoint point = e.TouchDevice.GetTouchPoint(this);
            if (point == null)
            {
                return;
            }

            ParentGrid.IsAnyAdornerTouched = true;
            if (ParentGrid.ResizePageId < 0)
            {
                ParentGrid.ResizePageId = e.TouchDevice.Id;
            }
            startPoint = point.Position;

            ViewModel.IsTopRightTouched = true;
            ViewModel.ResizePage();
            Mouse.OverrideCursor = AppInfo.Instance.ResizeTopRightCursor;
        }

        /// <summary>
        /// Same steps as BottomRightAdorner_TouchDown, with the top-left flag and cursor.
        /// </summary>
        private void TopLeftAdorner_TouchDown(object sender, TouchEventArgs e)
        {
            if (ParentGrid == null)
            {
                return;
            }

            if (ParentGrid.IsAnyAdornerTouched)
            {
                return;
            }

            if (tools != null && tools.AddingPaginationPageEnabled)
            {
                return;
            }

            TouchPoint point = e.TouchDevice.GetTouchPoint(this);
            if (point == null)
            {
                return;
            }

            ParentGrid.IsAnyAdornerTouched = true;
            if (ParentGrid.ResizePageId < 0)
            {
                ParentGrid.ResizePageId = e.TouchDevice.Id;
            }
            startPoint = point.Position;

            ViewModel.IsTopLeftTouched = true;
            ViewModel.ResizePage();
            Mouse.OverrideCursor = AppInfo.Instance.ResizeTopLeftCursor;
        }

        /// <summary>
        /// Same steps as BottomRightAdorner_TouchDown, with the centre-left flag and entry 7 of the
        /// rotated cursor array.
        /// </summary>
        private void CenterLeftAdorner_TouchDown(object sender, TouchEventArgs e)
        {
            if (ParentGrid == null)
            {
                return;
            }

            if (ParentGrid.IsAnyAdornerTouched)
            {
                return;
            }

            if (tools != null && tools.AddingPaginationPageEnabled)
            {
                return;
            }

            TouchPoint point = e.TouchDevice.GetTouchPoint(this);
            if (point == null)
            {
                return;
            }

            ParentGrid.IsAnyAdornerTouched = true;
            if (ParentGrid.ResizePageId < 0)
            {
                ParentGrid.ResizePageId = e.TouchDevice.Id;
            }
            startPoint = point.Position;

            ViewModel.IsCenterLeftTouched = true;
            ViewModel.ResizePage();
            Mouse.OverrideCursor = AppInfo.Instance.ResizeRotatedCursors[7];
        }

        /// <summary>
        /// Same steps as BottomRightAdorner_TouchDown, with the centre-right flag and entry 3 of
        /// the rotated cursor array.
        /// </summary>
        private void CenterRightAdorner_TouchDown(object sender, TouchEventArgs e)
        {
            if (ParentGrid == null)
            {
                return;
            }

            if (ParentGrid.IsAnyAdornerTouched)
            {
                return;
            }

            if (tools != null && tools.AddingPaginationPageEnabled)
            {
                return;
            }

            TouchPoint point = e.TouchDevice.GetTouchPoint(this);
            if (point == null)
            {
                return;
            }

            ParentGrid.IsAnyAdornerTouched = true;
            if (ParentGrid.ResizePageId < 0)
            {
                ParentGrid.ResizePageId = e.TouchDevice.Id;
            }
            startPoint = point.Position;

            ViewModel.IsCenterRightTouched = true;
            ViewModel.ResizePage();
            Mouse.OverrideCursor = AppInfo.Instance.ResizeRotatedCursors[3];
        }

        /// <summary>
        /// Same steps as BottomRightAdorner_TouchDown, with the centre-top flag and entry 1 of the
        /// rotated cursor array.
        /// </summary>
        private void CenterTopAdorner_TouchDown(object sender, TouchEventArgs e)
        {
            if (ParentGrid == null)
            {
                return;
            }

            if (ParentGrid.IsAnyAdornerTouched)
            {
                return;
            }

            if (tools != null && tools.AddingPaginationPageEnabled)
            {
                return;
            }

            TouchPoint point = e.TouchDevice.GetTouchPoint(this);
            if (point == null)
            {
                return;
            }

            ParentGrid.IsAnyAdornerTouched = true;
            if (ParentGrid.ResizePageId < 0)
            {
                ParentGrid.ResizePageId = e.TouchDevice.Id;
            }
            startPoint = point.Position;

            ViewModel.IsCenterTopTouched = true;
            ViewModel.ResizePage();
            Mouse.OverrideCursor = AppInfo.Instance.ResizeRotatedCursors[1];
        }

        /// <summary>
        /// Same steps as BottomRightAdorner_TouchDown, with the centre-bottom flag and entry 5 of
        /// the rotated cursor array.
        /// </summary>
        private void CenterBottomAdorner_TouchDown(object sender, TouchEventArgs e)
        {
            if (ParentGrid == null)
            {
                return;
            }

            if (ParentGrid.IsAnyAdornerTouched)
            {
                return;
            }

            if (tools != null && tools.AddingPaginationPageEnabled)
            {
                return;
            }

            TouchPoint point = e.TouchDevice.GetTouchPoint(this);
            if (point == null)
            {
                return;
            }

            ParentGrid.IsAnyAdornerTouched = true;
            if (ParentGrid.ResizePageId < 0)
            {
                ParentGrid.ResizePageId = e.TouchDevice.Id;
            }
            startPoint = point.Position;

            ViewModel.IsCenterBottomTouched = true;
            ViewModel.ResizePage();
            Mouse.OverrideCursor = AppInfo.Instance.ResizeRotatedCursors[5];
        }
        /// <summary>
        /// Shows an OK/Cancel popup next to the pressed button and, on OK, asks the parent
        /// pagination view to delete this page by its id. The flag set before the popup is cleared
        /// once it closes, whatever the answer.
        /// </summary>
        private async void DeleteWithPrompt(object sender)
        {
            if (deleteInProgress)
            {
                return;
            }

            deleteInProgress = true;
            var vm = this.DataContext as PageViewModel;

            if (vm != null)
            {
                var paginationCanvas = this.FindParent<UserControl>() as PaginationView;

                var test = new PopupMessageBox
                {
                    Title = LocalizationProviderHelper.GetLocalizedValue<string>("Delete"),
                    MessageBoxButtons = StandardMessageBoxButton.OKCancel,
                    Placement = PlacementMode.Center,
                    PlacementTarget = sender as Button
                };

                var result = await test.ShowAsync();

                if (result == StandardMessageBoxResult.OK)
                {
                    paginationCanvas?.DeletePage(vm.PageId);
                }

                deleteInProgress = false;

            }
        }

        /// <summary>
        /// Mouse and stylus release both call the delete prompt; deleteInProgress keeps a second
        /// call from opening another popup.
        /// </summary>
        private void Button_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DeleteWithPrompt(sender);
        }

        private void Button_StylusUp(object sender, StylusEventArgs e)
        {
            DeleteWithPrompt(sender);
        }
    }
}
