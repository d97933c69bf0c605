/*
 * Code-behind for a horizontally scrolling library tab that lists folders and media items, sizes
 * its parts by PlayerSettings.UIScaleFactor, and lets the user open, add, delete and refresh
 * entries. Mouse, touch and stylus input is converted to ReactivPointerArgs and sent to shared
 * pointer handlers. The first pressed pointer's id is kept in MousePressed, its moves scroll the
 * ScrollViewer and fill a window of deltas, and on release the resulting velocity drives a
 * per-frame inertia loop on CompositionTarget.Rendering. Item and folder presses, moves and
 * releases feed SelectedItemDoubleClickManager, which is initialised on Loaded with IsOurItem and
 * cleaned up on Unloaded. All of these handlers share touchDownStartPoint, which cancels a pending
 * double-click once movement passes a threshold. A double-click on an item places it on the
 * Scribble or Stage ScatterView, and one on a folder runs FolderSelect.
 */
using Fennedor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Splat;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Reactiv.Controls.Views.Dialogs;
using Fennedor.Helpers;
using System.Windows.Data;
using ReactiveUI;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Fennedor.Reactiv.ViewModels;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using MaterialDesignThemes.Wpf;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Reactive;
using Fennedor.Reactiv.Helpers;
using Fennedor.Input;
using Fennedor.Input.Utility;
using Fennedor.Core;
using System.Windows.Input.StylusPlugIns;
using Microsoft.WindowsAPICodePack.Shell;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Behaviors;

namespace Fennedor.Reactiv.Views
{
    public partial class LibraryMediaTabView : UserControl, IViewFor<LibraryMediaTabViewModel>, IDisposable
    {
        /// <summary>
        /// Guards Dispose(bool) so the subscriptions in disposables are released at most once.
        /// </summary>
        private bool disposed = false; 
        /// <summary>
        /// Owns the constructor's subscriptions and the WhenActivated registration; Dispose(true)
        /// disposes them together, after which none of those handlers fire.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// Sliding window of the tracked pointer's most recent horizontal move deltas, used to
        /// estimate fling velocity. MainContent_PreviewPointerMove drops the oldest entry only when
        /// more than 10 are held, so the window settles at 11 entries. The MousePressed setter
        /// clears it on each new press.
        /// </summary>
        private List<double> deltas = new List<double>();
        /// <summary>
        /// Per-frame decay factor for the inertia scroll in UpdateVelocity. With 0.98, a starting
        /// velocity of 40 pixels per frame falls below 1 after about 183 frames, and the loop then
        /// detaches itself.
        /// </summary>
        private double drag = 0.98; //lower the value, the faster the animation stops

        /// <summary>
        /// Static, so every instance of this view shares it. ItemsListScrollViewer_ScrollChanged
        /// writes the scroll viewer's absolute horizontal offset into it, not the change since the
        /// last event.
        /// </summary>
        public static double Delta = 0.0;

        /// <summary>
        /// Press position relative to this view, written by the item and folder down handlers. The
        /// move and up paths compare it with PlayerSettings.DoubleClickDragCancelThreshold to
        /// decide whether a pending double-click is cancelled.
        /// </summary>
        private Point touchDownStartPoint;

        /// <summary>
        /// Id of the pointer currently driving the list scroll, or -1 when none is. The setter acts
        /// only on a real change. Going to -1 attaches UpdateVelocity to
        /// CompositionTarget.Rendering so the list keeps coasting. Going to any id detaches it,
        /// empties the delta window and zeroes velocity, so a new press stops any coasting at once.
        /// </summary>
        public int MousePressed
        {

            get {
                return mousePressed;
            }

            set
            {
                if(value != mousePressed)
                {
                    mousePressed = value;

                    if (mousePressed == -1)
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
        /// Width in pixels reserved for the item-type icon. TextBlock_Loaded subtracts it from the
        /// grid width to decide whether a name is long enough to need the scrolling animation.
        /// </summary>
        private double itemTypeIconWidth = 19.0;


        /// <summary>
        /// Total absolute horizontal travel of the tracked pointer since its press. It is reset in
        /// MainContent_PreviewPointerDown and compared with LibraryDragDrop.DRAG_DIST_THRESHOLD.
        /// </summary>
        public double ABSDelta { get; private set; } = 0.0;
        /// <summary>
        /// Grows by the absolute scroll offset on every ScrollChanged and is reset to zero when the
        /// tracked pointer is released or leaves.
        /// </summary>
        private double cumulativeDelta = 0.0;
        /// <summary>
        /// Last position of the tracked pointer. deltaX is previous minus current, so moving the
        /// pointer 12 pixels left gives deltaX = 12 and raises HorizontalOffset by 12, which makes
        /// the content follow the pointer.
        /// </summary>
        Vector lastTouchPos;
        double deltaX;
        double deltaY;
        /// <summary>
        /// Inertia speed in pixels per frame, set on each move from the delta window and decayed by
        /// drag in UpdateVelocity.
        /// </summary>
        double velocity = 0;
        /// <summary>
        /// Backing field for MousePressed. It starts at -1, meaning no pointer is tracked, and
        /// since the setter has not run, no Rendering handler is attached yet.
        /// </summary>
        private int mousePressed = -1;

        /// <summary>
        /// Resolved once in the constructor. Its UIScaleFactor drives the fixed sizes set below,
        /// and the item and folder move logic reads its DoubleClickDragCancelThreshold.
        /// </summary>
        private PlayerSettings playerSettings = null;

        /// <summary>
        /// Builds the scaled layout, wires view-wide subscriptions into disposables, and registers
        /// per-activation subscriptions through WhenActivated. The sizes set here are computed once
        /// from the scale factor read at construction.
        /// </summary>
        public LibraryMediaTabView()
        {
            InitializeComponent();
            // Keeps DataContext equal to ViewModel so the XAML bindings in this view follow
            // whatever view model is assigned.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(disposables);
            var libraryViewModel = Locator.Current.GetService<Fennedor.Reactiv.ViewModels.LibraryViewModel>();
            this.playerSettings = Locator.Current.GetService<PlayerSettings>();
            // Resources used by the item and folder templates; with a scale factor of 1.5 the
            // preview becomes 267 by 150 and folders 267 wide.
            this.Resources["MediaPreviewWidth"] = (double)(178 * playerSettings.UIScaleFactor);
            this.Resources["MediaPreviewHeight"] = (double)(100 * playerSettings.UIScaleFactor);
            this.Resources["FolderWidth"] = (double)(178 * playerSettings.UIScaleFactor);

            // The first two rows of MainContent get fixed heights of 40 and 130 pixels at factor
            // 1.0, growing linearly with the factor.
            MainContent.RowDefinitions[0].Height = new GridLength(40 * playerSettings.UIScaleFactor);
            MainContent.RowDefinitions[1].Height = new GridLength(130 * playerSettings.UIScaleFactor);

            // Both add buttons and their captions share one set of scaled values so they match
            // each other. The caption size here is the same 15-point base that
            // ScaleTextBlockWithLanguage starts from.
            Size addNewBtnSize = new Size(100 * playerSettings.UIScaleFactor, 97 * playerSettings.UIScaleFactor);
            double addNewTextTextSize = 15 * playerSettings.UIScaleFactor;
            double addNewIconSize = 50 * playerSettings.UIScaleFactor;

            double addNewURLImageWidth = 43 * playerSettings.UIScaleFactor;
            double addNewURLImageHeight = 52 * playerSettings.UIScaleFactor;

            this.AddNewBtn.Width = addNewBtnSize.Width;
            this.AddNewBtn.Height = addNewBtnSize.Height;
            this.AddNewURLBtn.Width = addNewBtnSize.Width;
            this.AddNewURLBtn.Height = addNewBtnSize.Height;

            this.AddNewText.FontSize = addNewTextTextSize;
            this.AddNewURLText.FontSize = addNewTextTextSize;

            this.AddNewIcon.Width = addNewIconSize;
            this.AddNewIcon.Height = addNewIconSize;


            this.AddNewURLImage.Width = addNewURLImageWidth;
            this.AddNewURLImage.Height = addNewURLImageHeight;

            this.BackButton.Width = 70 * playerSettings.UIScaleFactor;
            this.BackButton.Height = 40 * playerSettings.UIScaleFactor;

            // Breadcrumb margin, column widths and icon size scale with the same factor as the
            // rest of the layout.
            this.Crumb.Margin = new Thickness(30 * playerSettings.UIScaleFactor, 0, 0, 0);
            this.BreadcrumbGrid.ColumnDefinitions[0].Width = new GridLength(30 * playerSettings.UIScaleFactor);
            this.BreadcrumbGrid.ColumnDefinitions[1].Width = new GridLength(20 * playerSettings.UIScaleFactor);
            this.BreadcrumbIcon.Width = 25 * playerSettings.UIScaleFactor;
            this.BreadcrumbIcon.Height = 25 * playerSettings.UIScaleFactor;

            // When the shell reports leaving the workspace, the item strip returns to its start;
            // ObserveOn keeps the ScrollToHome call on the UI thread.
            Splat.Locator.Current.GetService<IShellContentViewModel>().WhenAnyValue(x => x.InWorkspace)
                 .ObserveOn(RxApp.MainThreadScheduler)
                 .Subscribe((inWorkspace) =>
                 {
                     if (inWorkspace == false)
                     {
                         //clear scroll position
                         ItemsListScrollViewer.ScrollToHome();
                     }
                 }).DisposeWith(disposables);

            //Re scale the AddNew and AddNewURL textblocks
            playerSettings.WhenAnyValue(x => x.Language).Skip(1)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async (x) => {
                    // Skip(1) above drops the value WhenAnyValue emits on subscription, so
                    // rescaling runs only on real language changes; the first scaling happens on
                    // activation. Each caption is measured and rescaled on its own against its new
                    // text.
                    await ScaleTextBlockWithLanguage(AddNewText, playerSettings);
                    await ScaleTextBlockWithLanguage(AddNewURLText, playerSettings);
                }).DisposeWith(disposables);


            // Loaded and Unloaded bracket the SelectedItemDoubleClickManager registration for this
            // view.
            this.Loaded += OnViewLoaded;
            this.Unloaded += OnViewUnloaded;
            // Subscriptions added to d live only while the view is activated and are disposed when
            // it deactivates; the registration itself is disposed with disposables.
            this.WhenActivated(async (CompositeDisposable d) =>
            {

                // Adding a URL first disables the command and shows the web-link dialog. It then
                // waits one second and looks up the new item in CurrentItems by its path. If the
                // item is found, it is placed on the canvas as a double-click would place it.
                // CanExecuteAddURL is set back to true at the end, including after a dismissed
                // dialog, where newPath is null.
                this.ViewModel.AddURLCommand.ObserveOn(RxApp.MainThreadScheduler).Subscribe(async (x) =>
                {
                    //disable command executability whist not complete
                    this.ViewModel.CanExecuteAddURL = false;
                    var newPath = await this.ProcessAddNewURLCommand();
                    var urlPath = newPath;
                    await Task.Delay(1000); //add some delay to allow thumbnail to get generated
                    var mediaItemVM = this.ViewModel.CurrentItems.FirstOrDefault(c => c.AbsolutePath == urlPath);
                    if (mediaItemVM != null)
                    {
                        //click on item to launch into stage or scribble
                        this.AddScatterViewItemToScatterView(mediaItemVM);
                    }
                    this.ViewModel.CanExecuteAddURL = true;
                }).DisposeWith(d);

                // Navigating back returns the item strip to its start.
                this.ViewModel.Back.ObserveOn(RxApp.MainThreadScheduler).Subscribe(x =>
                {
                    Fennedor.Helpers.UIThreadHelper.Run(() => {
                        ItemsListScrollViewer.ScrollToHome();
                    });
                }).DisposeWith(d);

                // The add button's icon tells the shared library variant from the regular one by
                // the run-time type of ViewModel.
                if (this.ViewModel is Fennedor.Reactiv.ViewModels.LibrarySharedMediaTabViewModel)
                {
                    this.AddNewIcon.Kind = Fennedor.Controls.ReactivIconKind.LibraryShared;
                }
                else
                {
                    this.AddNewIcon.Kind = Fennedor.Controls.ReactivIconKind.Library;
                }

                // The view model resolved from the locator here may or may not be this view's
                // ViewModel. Each of its CurrentItems has IsHeld cleared, so no item shows as held
                // after activation.
                var mediaViewModel = Locator.Current.GetService<LibraryMediaTabViewModel>();
                if (mediaViewModel != null)
                {
                    if (mediaViewModel.CurrentItems != null)
                    {
                        //reset all IsHeld state on load
                        foreach (var item in mediaViewModel.CurrentItems)
                        {
                            item.IsHeld = false;
                        }
                    }
                }

                // Initial caption scaling for the current language; later changes arrive through
                // the Language subscription in the constructor.
                await ScaleTextBlockWithLanguage(AddNewText, playerSettings);
                await ScaleTextBlockWithLanguage(AddNewURLText, playerSettings);

                // ClickAwayBehavior is enabled exactly while LibraryViewModel has a held item, and
                // disabled again when CurrentHeldMediaItem returns to null.
                var currentHeldItemObservable = this.ViewModel.LibraryViewModel.WhenAnyValue(x => x.CurrentHeldMediaItem);
                currentHeldItemObservable.Subscribe(x =>
                {
                    this.ClickAwayBehavior.IsEnabled = x is not null;
                }).DisposeWith(d);

                Disposable.Create(() => 
                {
                
                }).DisposeWith(d);
            }).DisposeWith(disposables);
        }

        /// <summary>
        /// Backs ViewModel as a dependency property with no default value or change callback;
        /// DataContext follows it through the binding in the constructor.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel", typeof(LibraryMediaTabViewModel), typeof(LibraryMediaTabView));

        public LibraryMediaTabViewModel ViewModel
        {
            get { return (LibraryMediaTabViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        /// <summary>
        /// Untyped ReactiveUI access. The setter casts, so assigning an object of another type
        /// throws InvalidCastException.
        /// </summary>
        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (LibraryMediaTabViewModel)value; }
        }

        /// <summary>
        /// Walks up from the event's original source through Parent, falling back to
        /// TemplatedParent. It returns true at the first Button or element named ButtonsOverlay or
        /// OverlayViewbox. If the source or an ancestor on the way is not a FrameworkElement, such
        /// as a Run inside text, the walk ends and the result is false. The item and folder
        /// handlers use it to leave presses on overlay buttons to those buttons.
        /// </summary>
        private static bool IsFromOverlayOrButton(object originalSource)
        {
            FrameworkElement? current = originalSource as FrameworkElement;

            while (current != null)
            {
                // If it's any Button (ellipsis etc.)
                if (current is System.Windows.Controls.Button)
                    return true;

                // Or it is the overlay/viewbox
                if (!string.IsNullOrEmpty(current.Name))
                {
                    if (current.Name == "ButtonsOverlay" ||
                        current.Name == "OverlayViewbox")
                    {
                        return true;
                    }
                }

                // Move up the logical or templated parent
                current = current.Parent as FrameworkElement
                        ?? current.TemplatedParent as FrameworkElement;
            }

            return false;
        }

        /// <summary>
        /// Fits a caption into two lines of the add-button panel. It measures the text in bold at
        /// the base size, 15 times the scale factor, and allows twice the panel's inner width.
        /// Wider text gets a proportionally smaller font, never below 2. At factor 1, a 100-wide
        /// panel with 5-pixel side margins gives a budget of 180, and text measured 240 wide gets
        /// 15 × 180 / 240 = 11.25. After a forced layout, the font shrinks again by the same kind
        /// of ratio if the rendered height reaches the two-line limit.
        /// </summary>
        private async Task ScaleTextBlockWithLanguage(TextBlock textBlock, PlayerSettings playerSettings)
        {
            await UIThreadHelper.RunAsync(async () =>
            {
                // Pauses 25 ms before measuring, so the widths read below come from the layout as
                // it stands after that pause rather than at the moment of the call.
                await Task.Delay(25);
                var text = new FormattedText(
                textBlock.Text,
                WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture,
                FlowDirection.LeftToRight,
                new Typeface(textBlock.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                (15 * playerSettings.UIScaleFactor),
                Brushes.Black,
                new NumberSubstitution(),
                1);
                // Width budget for two lines: the panel's width minus the caption's horizontal
                // margins, doubled.
                double widthScaleFactor = (AddNewStackPanel.ActualWidth - textBlock.Margin.Left - textBlock.Margin.Right) * 2;
                // The FormattedText has no width limit, so its height is one line; doubling it
                // gives the two-line height limit.
                double heightScaleFactor = text.Height * 2;
                double textWidth = text.Width;
                if (textWidth > widthScaleFactor)
                {
                    textBlock.FontSize = Math.Max(15 * playerSettings.UIScaleFactor * widthScaleFactor / textWidth, 2);
                }
                else
                {
                    textBlock.FontSize = Math.Max(15 * playerSettings.UIScaleFactor, 2);
                }

                //apply changes
                this.UpdateLayout();

                // Relies on the layout pass just forced, so ActualHeight reflects the new
                // FontSize. A rendered height at or above the limit scales the base font by limit
                // divided by height, floor 2: a limit of 40 and a height of 60 gives two thirds of
                // the base size.
                if (textBlock.ActualHeight >= heightScaleFactor)
                {
                    textBlock.FontSize =Math.Max(15 * playerSettings.UIScaleFactor * heightScaleFactor / textBlock.ActualHeight, 2);
                }
                else if (textBlock.ActualHeight == heightScaleFactor) 
                {
                    //reduce if on the border line for 2 lines
                    textBlock.FontSize = Math.Max(15 * playerSettings.UIScaleFactor * (heightScaleFactor - 1) / textBlock.ActualHeight,2);
                }
            });
        }

        /// <summary>
        /// Shows the web-link dialog above AddNewURLBtn. If confirmed, it runs
        /// WebHelper.AddWebViewToMediaLibrary on a thread-pool thread with the entered URL and name
        /// and returns that call's result. A dismissed dialog returns null without touching the
        /// library.
        /// </summary>
        private async Task<string?> ProcessAddNewURLCommand()
        {
            AddWebLinkDialogViewModel webLinkViewModel = new AddWebLinkDialogViewModel();
            AddWebLinkDialog webLinkDialog = new AddWebLinkDialog()
            {
                Placement = PlacementMode.Top,
                PlacementTarget = AddNewURLBtn,
                DataContext = webLinkViewModel
            };

            if (await webLinkDialog.ShowAsync())
            {
                return await Task.Run(() => {
                    return WebHelper.AddWebViewToMediaLibrary(webLinkViewModel.WebLinkUrl, webLinkViewModel.WebLinkName);
                });
            }

            return null;
        }

        /// <summary>
        /// Runs once per rendered frame after release. It scrolls by the velocity truncated to
        /// whole pixels, then multiplies velocity by drag. Once velocity is under 1 in magnitude
        /// the handler detaches itself; that last frame still runs, but (int) of such a value is 0,
        /// so it moves nothing.
        /// </summary>
        private void UpdateVelocity(object sender, EventArgs e)
        {
            if (Math.Abs(velocity) < 1.0)
            {
                CompositionTarget.Rendering -= UpdateVelocity;
            }

            ItemsListScrollViewer.ScrollToHorizontalOffset(ItemsListScrollViewer.HorizontalOffset + (int)velocity);
            velocity = velocity * drag;
        }

        /// <summary>
        /// Leaving the control while a pointer is tracked counts as a release: setting MousePressed
        /// to -1 starts inertia through its setter.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (MousePressed != -1)
            {
                MousePressed = -1;
                cumulativeDelta = 0;
            }
        }

        #region ItemsListScrollViewer Events

        /// <summary>
        /// Expects a StackPanel sender. DragAlways becomes true when the panel fits within the
        /// viewer and false when the content is wider and the strip can scroll.
        /// </summary>
        private void ItemsList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            StackPanel popPanel = sender as StackPanel;
            ScrollModeClass.Instance.DragAlways = popPanel.ActualWidth > ItemsListScrollViewer.ActualWidth ? false : true;
        }

        /// <summary>
        /// Publishes the current horizontal offset through the static Delta and adds its absolute
        /// value to cumulativeDelta on each scroll event.
        /// </summary>
        private void ItemsListScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            LibraryMediaTabView.Delta = ItemsListScrollViewer.HorizontalOffset;
            cumulativeDelta += Math.Abs(Delta);
        }

        /// <summary>
        /// Marking boundary feedback handled stops WPF from shifting the window when a touch
        /// manipulation runs past the scroll limits.
        /// </summary>
        private void ItemsListScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// A click outside releases the held item.
        /// </summary>
        private void ItemsListScrollViewer_ClickAway(object sender, RoutedEventArgs e)
        {
            CancelHeldItem();
        }

        #endregion

        #region Folder Events

        /// <summary>
        /// Converts touch into the shared pointer form.
        /// </summary>
        private void FolderListViewItem_TouchDown(object sender, TouchEventArgs e)
        {
            FolderListViewItem_PointerDown(sender, new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Any press on a folder releases the held item. The checks after that only end the
        /// handler, for a non-element sender or an active drag, and add nothing further.
        /// </summary>
        private void FolderListViewItem_PointerDown(object? sender, ReactivPointerArgs e)
        {
            CancelHeldItem();
            var element = sender as FrameworkElement;
            if (element == null)
            {
                return;
            }

            if (LibraryDragDrop.IsDragging())
            {
                return;
            }
        }

        /// <summary>
        /// Expects a ListViewItem sender whose Content is a FolderViewModel. For a visible folder
        /// with a FolderSelect command, it marks the event handled and opens the folder. It then
        /// scrolls the strip back to its start so the new content is shown from the beginning.
        /// </summary>
        private async void FolderSelectHandler(object sender, RoutedEventArgs e)
        {
            var vm = (sender as ListViewItem).Content as FolderViewModel;
            if (vm != null)
            {
                CancelHeldItem();
                if (this.ViewModel != null && vm != null)
                {
                    if (this.ViewModel.FolderSelect != null && vm.IsVisible)
                    {
                        e.Handled = true;
                        await this.ViewModel.FolderSelect.Execute(vm);
                        this.ItemsListScrollViewer.ScrollToHome();
                    }
                }
            }
        }

        /// <summary>
        /// A right press on an editable item makes it the single held item. The previous
        /// CurrentHeldMediaItem loses IsHeld before the new item gains it, so at most one item is
        /// held. It also sets LibraryDragDrop.LibraryLockDelta.
        /// </summary>
        private void ItemRightMouseDown(object sender, MouseButtonEventArgs e)
        {
            var element = sender as FrameworkElement;
            if (element != null)
            {
                MediaItemViewModel? vm = element.DataContext as MediaItemViewModel;
                if (vm != null && vm.CanEdit)
                {
                    LibraryDragDrop.LibraryLockDelta = true;
                    if (this.ViewModel != null && vm != null)
                    {
                        if (this.ViewModel.LibraryViewModel.CurrentHeldMediaItem != null)
                        {
                            this.ViewModel.LibraryViewModel.CurrentHeldMediaItem.IsHeld = false;
                        }
                        vm.IsHeld = true;
                        this.ViewModel.LibraryViewModel.CurrentHeldMediaItem = vm;                      
                    }
                }
            }
        }

        /// <summary>
        /// Same hold logic as a right press, reached from the item's ellipsis button and without
        /// the CanEdit check.
        /// </summary>
        private void ItemEllipsis_Click(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;
            if (element != null)
            {
                MediaItemViewModel? vm = element.DataContext as MediaItemViewModel;
                if (vm != null)
                {
                    LibraryDragDrop.LibraryLockDelta = true;
                    if (this.ViewModel != null && vm != null)
                    {
                        if(this.ViewModel.LibraryViewModel.CurrentHeldMediaItem != null)
                        {
                            this.ViewModel.LibraryViewModel.CurrentHeldMediaItem.IsHeld = false;
                        }
                        vm.IsHeld = true;
                        this.ViewModel.LibraryViewModel.CurrentHeldMediaItem = vm;

                    }
                }
            }
        }

        /// <summary>
        /// Left press on a draggable item. It records the start point, reports the press to
        /// SelectedItemDoubleClickManager, then awaits a hold of up to 700 ms through
        /// TouchHoldWithTouchLeave. A completed hold cancels the pending double-click, and an
        /// active drag returns without further cancelling. Otherwise, the position read after the
        /// wait is compared with the start point. A move of at least DoubleClickDragCancelThreshold
        /// on either axis cancels the double-click. Being async void, the handler returns to WPF at
        /// the await, so later mouse events can run before the hold check ends.
        /// </summary>
        private async void ItemLeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Never handle clicks that start on overlay buttons/icons.
            if (IsFromOverlayOrButton(e.OriginalSource))
                return;

            var element = sender as FrameworkElement;
            if (element != null)
            {
                var vm = element.DataContext as MediaItemViewModel;

                if (vm != null && vm.CanDragDrop)
                {
                    // Track initial press for drag cancel threshold
                    touchDownStartPoint = e.GetPosition(this);

                    // ALWAYS handle both double-click and drag/drop (no modifiers)
                    SelectedItemDoubleClickManager.HandleItemMouseDown(vm);

                    if (element == null || vm == null)
                    {
                        return;
                    }

                    // Wait for hold to complete - TouchHold is reusable across all devices
                    bool isHoldComplete = await Fennedor.Helpers.Util.TouchHoldWithTouchLeave(element, TimeSpan.FromMilliseconds(700));

                    var position = e.GetPosition(this);

                    // Cancel double-click selection if holding
                    if (isHoldComplete)
                    {
                        SelectedItemDoubleClickManager.CancelSelection();
                    }

                    // Check for drag-drop operation
                    if (LibraryDragDrop.IsDragging())
                    {
                        return; // Don't cancel selection if drag detected
                    }

                    if (vm == null)
                    {
                        return;
                    }

                    // Each axis is checked on its own: with a threshold of 10, a start at (100,
                    // 50) and a position of (108, 61) cancels, because the Y distance is 11.
                    double threshold = playerSettings.DoubleClickDragCancelThreshold;
                    bool exceededThreshold = Math.Abs(touchDownStartPoint.X - position.X) >= threshold ||
                                           Math.Abs(touchDownStartPoint.Y - position.Y) >= threshold;

                    if (exceededThreshold)
                    {
                        // Drag or resize operation - cancel double-click selection if it was set up
                        SelectedItemDoubleClickManager.CancelSelection();
                    }
                }
            }
        }

        /// <summary>
        /// Moves with the left button up are ignored. While the button is down, an active drag or a
        /// move of at least the threshold on either axis from touchDownStartPoint cancels the
        /// pending double-click.
        /// </summary>
        private void ItemMouseMove(object sender, MouseEventArgs e)
        {
            // Track mouse movement for drag cancel detection
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            var position = e.GetPosition(this);
            double threshold = playerSettings.DoubleClickDragCancelThreshold;

            // Cancel double-click selection on any drag movement
            if (LibraryDragDrop.IsDragging() ||
                Math.Abs(touchDownStartPoint.X - position.X) >= threshold ||
                Math.Abs(touchDownStartPoint.Y - position.Y) >= threshold)
            {
                SelectedItemDoubleClickManager.CancelSelection();
            }
        }

        /// <summary>
        /// Only a genuine mouse release, one with no StylusDevice, can place the item on the
        /// canvas, and only when the manager reports a completed double-click. Releases promoted
        /// from stylus or touch are still reported to the manager, but its result is ignored.
        /// </summary>
        private void ItemLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Never handle clicks that start on overlay buttons/icons.
            if (IsFromOverlayOrButton(e.OriginalSource))
                return;

            var element = sender as FrameworkElement;
            if (element == null)
            {
                return;
            }

            MediaItemViewModel? vm = element.DataContext as MediaItemViewModel;
            if (vm == null)
            {
                return;
            }

            // Let the SelectedItemDoubleClickManager handle the up logic
            // This ensures we use the GLOBAL counter for detection.
            if (IsActualMouseInput(e))
            {
                bool shouldLoadToWorkspace = SelectedItemDoubleClickManager.HandleItemMouseUp(vm);

                if (shouldLoadToWorkspace)
                {
                    // User input path - add to workspace
                    AddScatterViewItemToScatterView(vm);
                }
            }
            else
            {
                SelectedItemDoubleClickManager.HandleItemMouseUp(vm);
            }
        }

        /// <summary>
        /// Touch press on a draggable item, mirroring the mouse path without the hold wait. Touches
        /// synthesised from the mouse by MouseTouchDevice are skipped, because the mouse handlers
        /// already report that press.
        /// </summary>
        private void ItemTouchDown(object sender, TouchEventArgs e)
        {
            var element = sender as FrameworkElement;

            if (IsFromOverlayOrButton(e.OriginalSource))
                return;

            // Skip if this is a synthesized touch from mouse input
            if (IsMousePromotedTouch(e))
            {
                return;
            }

            if (element != null)
            {
                var vm = element.DataContext as MediaItemViewModel;

                if (vm != null && vm.CanDragDrop)
                {
                    // Track initial press for drag cancel threshold
                    touchDownStartPoint = e.GetTouchPoint(this).Position;

                    // ALWAYS handle both double-click and drag/drop (no modifiers)
                    SelectedItemDoubleClickManager.HandleItemMouseDown(vm);
                }
            }
        }

        /// <summary>
        /// A touch release is reported to the manager, but its result is discarded, so a touch
        /// double-tap does not place the item from here.
        /// </summary>
        private void ItemTouchUp(object sender, TouchEventArgs e)
        {
            var element = sender as FrameworkElement;

            if (IsFromOverlayOrButton(e.OriginalSource))
                return;

            // Skip if this is a synthesized touch from mouse input
            if (IsMousePromotedTouch(e))
            {
                return;
            }

            if (element == null)
            {
                return;
            }

            MediaItemViewModel? vm = element.DataContext as MediaItemViewModel;
            if (vm == null)
            {
                return;
            }

            SelectedItemDoubleClickManager.HandleItemMouseUp(vm);
        }
        #endregion Folders

        #region MediaItems
        /// <summary>
        /// A left press on a folder records the start point and reports the press. If a drag is
        /// already active, the pending double-click is cancelled at once.
        /// </summary>
        private void FolderLeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsFromOverlayOrButton(e.OriginalSource))
                return;

            var element = sender as FrameworkElement;

            if (element != null)
            {
                var vm = element.DataContext as FolderViewModel;

                if (vm != null)
                {
                    // Store start position for drag tracking
                    touchDownStartPoint = e.GetPosition(this);

                    // Handle double-click selection
                    SelectedItemDoubleClickManager.HandleItemMouseDown(vm);

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                    }), DispatcherPriority.Background);

                    // Check if drag detected - cancel selection and let drag proceed
                    if (LibraryDragDrop.IsDragging())
                    {
                        SelectedItemDoubleClickManager.CancelSelection();
                    }
                }
            }
        }

        /// <summary>
        /// A genuine mouse double-click on a folder releases the held item and opens the folder the
        /// same way FolderSelectHandler does. Releases promoted from stylus or touch are reported
        /// without acting on the result.
        /// </summary>
        private async void FolderLeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (IsFromOverlayOrButton(e.OriginalSource))
                return;

            var element = sender as FrameworkElement;
            if (element == null)
                return;

            var vm = element.DataContext as FolderViewModel;
            if (vm == null)
                return;

            if (IsActualMouseInput(e))
            {
                bool shouldCloseLibrary = SelectedItemDoubleClickManager.HandleItemMouseUp(vm);

                if (shouldCloseLibrary)
                {
                    CancelHeldItem();

                    if (this.ViewModel != null && vm != null)
                    {
                        if (this.ViewModel.FolderSelect != null && vm.IsVisible)
                        {
                            e.Handled = true;
                            await this.ViewModel.FolderSelect.Execute(vm);
                            this.ItemsListScrollViewer.ScrollToHome();
                        }
                    }
                }
            }
            else
            {
                SelectedItemDoubleClickManager.HandleItemMouseUp(vm);
            }
        }

        /// <summary>
        /// Touch press on a folder. Marking it handled keeps WPF from promoting the touch to mouse
        /// events, so the mouse folder handlers do not report the same press a second time.
        /// </summary>
        private async void FolderTouchDown(object sender, TouchEventArgs e)
        {
            if (IsFromOverlayOrButton(e.OriginalSource))
                return;

            // Skip if this is a synthesized touch from mouse input
            if (IsMousePromotedTouch(e))
            {
                return;
            }

            var element = sender as FrameworkElement;

            if (element != null)
            {
                var vm = element.DataContext as FolderViewModel;
                if (vm != null)
                {
                    // Store start position for drag tracking
                    touchDownStartPoint = e.GetTouchPoint(this).Position;

                    // Handle double-click selection
                    SelectedItemDoubleClickManager.HandleItemMouseDown(vm);

                    // Handle touch for selection, etc
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Touch release on a folder. When the manager reports a double-tap, the folder opens as it
        /// does for the mouse. Otherwise the event is still marked handled, so it goes no further
        /// along the route and is not promoted to a mouse release.
        /// </summary>
        private async void FolderTouchUp(object sender, TouchEventArgs e)
        {
            if (IsFromOverlayOrButton(e.OriginalSource))
                return;

            // Skip if this is a synthesized touch from mouse input
            if (IsMousePromotedTouch(e))
            {
                return;
            }

            var element = sender as FrameworkElement;

            if (element == null)
            {
                return;
            }

            var vm = element.DataContext as FolderViewModel;
            if (vm == null)
            {
                return;
            }

            if (SelectedItemDoubleClickManager.HandleItemMouseUp(vm))
            {
                CancelHeldItem();

                if (this.ViewModel != null && vm != null)
                {
                    if (this.ViewModel.FolderSelect != null && vm.IsVisible)
                    {
                        e.Handled = true;
                        await this.ViewModel.FolderSelect.Execute(vm);
                        this.ItemsListScrollViewer.ScrollToHome();
                    }
                }
            }
            else
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Folder counterpart of ItemMouseMove, sharing touchDownStartPoint and the same threshold
        /// rule.
        /// </summary>
        private void FolderMouseMove(object sender, MouseEventArgs e)
        {
            // Track mouse movement for drag cancel detection
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            var position = e.GetPosition(this);
            double threshold = playerSettings.DoubleClickDragCancelThreshold;

            // Cancel double-click selection on any drag movement
            if (LibraryDragDrop.IsDragging() ||
                Math.Abs(touchDownStartPoint.X - position.X) >= threshold ||
                Math.Abs(touchDownStartPoint.Y - position.Y) >= threshold)
            {
                SelectedItemDoubleClickManager.CancelSelection();
            }
        }

        /// <summary>
        /// Deletes a library entry after confirmation, under the active user's impersonation. It
        /// first collects matching instances by AbsolutePath on the current Scribble sheet and on
        /// the Stage. It picks the prompt by whether a sticky note or another item is open there.
        /// On Yes, it moves the file to the recycle bin, deletes its cached thumbnail, and removes
        /// and disposes the open instances. LibraryLockDelta is set at the start and cleared, with
        /// the drag cancelled, at the end.
        /// </summary>
        private async void DeleteMediaItem(object sender, RoutedEventArgs e)
        {
            await AppInfo.Instance.ActiveUser.Impersonate(async () =>
            {
                LibraryDragDrop.LibraryLockDelta = true;
                e.Handled = true;
                var element = sender as FrameworkElement;
                if (element == null)
                    return;

                IStandardMessageBoxService sm = Locator.Current.GetService<IStandardMessageBoxService>();
                StandardMessageBoxResult result = StandardMessageBoxResult.No;

                if (ViewModel != null)
                {
                    MediaItemViewModel? vm = element.DataContext as MediaItemViewModel;

                    if (vm != null)
                    {
                        var sticktyNotesActive = false;
                        var otherInstancesActive = false;
                        // These stay empty unless the shell view model is found. They are lazy
                        // Where queries over the live Items collections, so what they yield
                        // follows the removals made later.
                        IEnumerable<MediaItemViewModel> matchingScribbleDocuments = new List<MediaItemViewModel>();
                        IEnumerable<MediaItemViewModel> matchingStageDocuments = new List<MediaItemViewModel>();

                        IShellContentViewModel? scvm = Locator.Current.GetService<IShellContentViewModel>();

                        if (scvm != null)
                        {
                            //gather workspace instances of file
                            matchingScribbleDocuments = scvm.ScribbleViewModel.CurrentScribbleSheetViewModel.Items.Where(x => x.AbsolutePath == vm.AbsolutePath);
                            matchingStageDocuments = scvm.StageViewModel.Items.Where(x => x.AbsolutePath == vm.AbsolutePath);

                            //check if sticky note being removed
                            if (vm is StickyNoteViewModel)
                            {
                                // True when either workspace holds at least one instance; which of
                                // the two flags is set depends only on whether the entry is a
                                // sticky note.
                                sticktyNotesActive = matchingScribbleDocuments.Count() > 0 ? true : matchingStageDocuments.Count() > 0 ? true : false; //shortcut code if multiple file instances open on workspace
                            }
                            else
                            {
                                otherInstancesActive = matchingScribbleDocuments.Count() > 0 ? true : matchingStageDocuments.Count() > 0 ? true : false; //shortcut code if multiple file instances open on workspace
                            }
                        }

                        // Show message box
                        Fennedor.Views.PopupMessageBox popupMessageBox = new Fennedor.Views.PopupMessageBox
                        {
                            Title = LocalizationProviderHelper.GetLocalizedValue<string>("DeleteFile"),
                            UseButtonIcons = true,
                            MessageBoxButtons = StandardMessageBoxButton.YesNo,
                            Placement = PlacementMode.Top,
                            PlacementTarget = (sender as System.Windows.Controls.Button),
                            ImageKind = StandardMessageBoxImage.Question
                        };

                        // Prompt priority: the sticky-note warning, then the open-instance
                        // warning, then a plain confirmation. That confirmation switches to the
                        // permanent-delete wording for an existing network file.
                        if (sticktyNotesActive)
                        {
                            popupMessageBox.Text = LocalizationProviderHelper.GetLocalizedValue<string>("StickyNote_DeleteMessage");
                            result = await popupMessageBox.ShowAsync();
                        }
                        else if (otherInstancesActive)
                        {
                            popupMessageBox.Text = LocalizationProviderHelper.GetLocalizedValue<string>("RemoveWorkspaceInstances_DeleteMessage");
                            result = await popupMessageBox.ShowAsync();
                        }
                        else
                        {
                            string localizedText = LocalizationProviderHelper.GetLocalizedValue<string>("AreYouSure");

                            // Network files are deleted permanently
                            if (Fennedor.Helpers.IO.File.Exists(vm.AbsolutePath))
                            {
                                if (ReactivSuite.IsNetworkFile(vm.AbsolutePath))
                                {
                                    localizedText = LocalizationProviderHelper.GetLocalizedValue<string>("PermanentlyDelete");
                                }
                            }

                            popupMessageBox.Text = localizedText;
                            result = await popupMessageBox.ShowAsync();
                        }

                        if (result == StandardMessageBoxResult.Yes)
                        {
                            // DeleteFileWithCheck is async void and not awaited, so the cache
                            // deletion and instance removal below start without waiting for the
                            // recycle-bin move. Its failures are reported by its own message box.
                            DeleteFileWithCheck(vm.AbsolutePath, "DeleteFileNotFound");

                            //first check for document, as we don't want to delete these returned cached files
                            if (!(vm is DocumentViewModel))
                            {
                                // Documents keep their cached image. A web link's cached image is
                                // deleted only when it has a thumbnail, and every other type has
                                // its cached image deleted.
                                if (vm is WebViewModel)
                                {
                                    if (vm.HasThumbnail)
                                    {
                                        await DeleteCacheImageAsync(vm);
                                    }
                                }
                                else
                                {
                                    await DeleteCacheImageAsync(vm);
                                }
                            };

                            // Runs only when an instance was found before the prompt.
                            if (scvm != null && (sticktyNotesActive | otherInstancesActive))
                            {
                                try
                                {
                                    // Walks from the end because each Remove changes what the lazy
                                    // query yields. With three matches it takes the third and
                                    // removes it; the query then has two, and ElementAt(1) is the
                                    // second, and so on. Each instance is disposed after leaving
                                    // its collection. An exception stops the remaining removals
                                    // and is logged.
                                    for (int i = matchingScribbleDocuments.Count(); i > 0; i--)
                                    {
                                        var document = matchingScribbleDocuments.ElementAt(i - 1);
                                        scvm.ScribbleViewModel.CurrentScribbleSheetViewModel.Items.Remove(document);
                                        if (document != null)
                                        {
                                            document.Dispose();
                                        }
                                    }

                                    for (int i = matchingStageDocuments.Count(); i > 0; i--)
                                    {
                                        var document = matchingStageDocuments.ElementAt(i - 1);
                                        scvm.StageViewModel.Items.Remove(document);
                                        if (document != null)
                                        {
                                            document.Dispose();
                                        }
                                    }
                                }
                                catch
                                {
                                    LogHost.Default.Error("Error Deleting workspace file instance", nameof(DeleteMediaItem));
                                }

                            }
                        }
                    }
                }

                // Reached whether or not the user confirmed, releasing the lock taken at the start
                // and cancelling any drag.
                LibraryDragDrop.LibraryLockDelta = false;
                LibraryDragDrop.CancelDragDrop();
            });
        }

        /// <summary>
        /// Deletes the Cache thumbnail for an media item entry
        /// </summary>
        /// <param name="vm"></param>
        /// <returns>returns the directory path for the thumbnail</returns>
        private async Task<string> DeleteCacheImageAsync(MediaItemViewModel vm)
        {
            string cacheName = Fennedor.Helpers.IO.Util.CreateCacheName(Path.GetDirectoryName(vm.AbsolutePath));
            var itemName = Path.GetFileName(vm.AbsolutePath);
            // The extension is appended, not substituted: for clip.mp4 in C:\Lib the thumbnail is
            // clip.mp4.png inside the cache folder built from C:\Lib.
            var CacheThumbPath = Path.Combine(cacheName, itemName) + ".png";
            await Fennedor.Helpers.IO.File.DeleteAsync(CacheThumbPath);
            return cacheName;
        }

        /// <summary>
        /// Moves a file to the recycle bin and reports each failure through a localized message. A
        /// missing file or folder uses the caller's errorKey, and too long a path uses PathTooLong.
        /// Any other IOException is shown as file in use, and anything else gets a generic key. The
        /// two specific catches must come before IOException, from which both derive.
        /// </summary>
        private async void DeleteFileWithCheck(string fileToDelete, string errorKey)
        {
            try
            {
                if (!Fennedor.Helpers.IO.File.Exists(fileToDelete))
                {
                    ShowDeleteError(errorKey);
                    return;
                }

                await Fennedor.Helpers.IO.File.DeleteToRecycleBinAsync(fileToDelete);
            }
            catch (DirectoryNotFoundException)
            {
                ShowDeleteError(errorKey);
            }
            catch (PathTooLongException)
            {
                ShowDeleteError("PathTooLong");
            }
            catch (IOException)
            {
                ShowDeleteError("FileInUseError");
            }
            catch (Exception)
            {
                ShowDeleteError("DeleteFileErrorGeneric");
            }
        }


        /// <summary>
        /// Shows an error box with the localized text for the given key under the DeleteFileError
        /// title; the returned result is not used.
        /// </summary>
        private async void ShowDeleteError(string DeleteErrorKey)
        {
            IStandardMessageBoxService smb = Locator.Current.GetService<IStandardMessageBoxService>();
            var result = await smb.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>(DeleteErrorKey), LocalizationProviderHelper.GetLocalizedValue<string>("DeleteFileError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, StandardMessageBoxResult.No, true);
        }

        /// <summary>
        /// Re-captures an item's library thumbnail from its most recently touched instance on the
        /// current canvas: Scribble_ScatterView in Scribble, PART_ScatterView otherwise. Under
        /// workspace impersonation it clears the old cached image, hides that instance's controls
        /// and focus, snapshots it, and saves a PNG of ReactivSuite.ThumbSize into the cache. It
        /// then restores focus. The snapshot becomes the entry's Thumbnail, and web links are
        /// marked as having a permanent thumb. On every path through the try, the finally block
        /// releases LibraryLockDelta and cancels any drag.
        /// </summary>
        private async void RefreshMediaItemThumbnail(object sender, RoutedEventArgs e)
        {
            // Handle the event 
            e.Handled = true;

            // Check for null ViewModel
            if (this.ViewModel == null)
            {
                return;
            }

            // Make sure we're getting a FrameworkElement
            var element = sender as FrameworkElement;
            if (element == null)
            {
                return;
            }

            MediaItemViewModel? vm = element.DataContext as MediaItemViewModel;

            // Do not handle nulls
            if (vm == null)
            {
                return;
            }

            try
            {
                LibraryDragDrop.LibraryLockDelta = true;
                vm.IsHeld = false;

                // Step 1: Establish which control was interacted with last
                UserControl? shellCV = Fennedor.Helpers.Util.GetVisualAncestor<UserControl>(this, "ShellCV");
                UIElement? findChildOriginElement = null;

                if (shellCV == null)
                {
                    return;
                }

                if (AppInfo.Instance.CurrentApp == AppID.Scribble)
                {
                    findChildOriginElement = VisualUtility.FindChild(shellCV, "Scribble_ScatterView") as ScatterView;
                }
                else
                {
                    findChildOriginElement = VisualUtility.FindChild(shellCV, "PART_ScatterView") as ScatterView;
                }

                if (findChildOriginElement == null)
                {
                    return;
                }

                ScatterView scatterView = (findChildOriginElement as ScatterView);
                UIElementCollection mainCanvasChildren = scatterView.MainCanvas.Children;
                BitmapSource? bmp = null;
                ScatterViewItem? lastInteractedItem = null;
                // Starting at -1 lets any instance with a non-negative LastTimeTouched win; the
                // strict comparison keeps the first instance found on a tie.
                int timeStamp = -1;

                // Get the last interacted UI element object
                foreach (var childElement in mainCanvasChildren)
                {
                    var scatterItem = childElement as ScatterViewItem;
                    if (scatterItem != null)
                    {
                        if (scatterItem.DataContext is MediaItemViewModel viewModel)
                        {
                            if ( !string.IsNullOrEmpty(vm?.AbsolutePath) && vm.AbsolutePath == viewModel.AbsolutePath)
                            {
                                if (scatterItem.LastTimeTouched > timeStamp)
                                {
                                    timeStamp = scatterItem.LastTimeTouched;
                                    lastInteractedItem = scatterItem;
                                }
                            }
                        }
                    }
                }

                if (lastInteractedItem == null)
                {
                    return;
                }

                await Fennedor.Helpers.IO.Workspace.Impersonate(async () =>
                {
                    try
                    {
                        // Form the cache file name
                        string cacheName;
                        //check if media item is file or web type
                        if (vm is WebViewModel)
                        {
                            //if website thumbnail was saved before then delete existing and recreate.
                            if ((vm as WebViewModel).HasPermanentThumb)
                            {
                                // A web link that already had a saved thumbnail has it deleted
                                // first; one capturing its first thumbnail needs only the cache
                                // folder. Both paths yield the folder used to build fileToCache.
                                cacheName = await DeleteCacheImageAsync(vm);
                            }
                            else
                            {
                                //new web thumbnail being captured
                                cacheName = Fennedor.Helpers.IO.Util.CreateCacheName(Path.GetDirectoryName(vm.AbsolutePath));
                            }
                        }
                        else
                        {
                            //else default to created file name
                            cacheName = await DeleteCacheImageAsync(vm);
                        }
                        string fileToCache = Path.Combine(cacheName, Path.GetFileName(vm.AbsolutePath)) + ".png";

                        MediaItemViewModel? targetItemVM = (lastInteractedItem.DataContext as MediaItemViewModel);

                        // Set the flag to indicate we're refreshing
                        targetItemVM.RefreshingThumbnail = true;
                        lastInteractedItem.ShowControls(false, false, true, false, false);

                        // Focus is switched off for the capture and restored only if it was on, so
                        // the snapshot is taken in the unfocused state.
                        var wasFocused = targetItemVM.IsFocused;
                        targetItemVM.IsFocused = false;

                        // Step 2: Grab a copy of the bitmap image of the visual
                        bmp = await ImageHelper.TakeSnapshot(lastInteractedItem);

                        // Step 3: Save the image
                        await ImageHelper.SaveAsPngAsync(bmp, fileToCache, (int)ReactivSuite.ThumbSize.Width, (int)ReactivSuite.ThumbSize.Height);

                        if (wasFocused)
                        {
                            targetItemVM.IsFocused = true;
                        }

                        // ok, done updating the thumbnail
                        targetItemVM.RefreshingThumbnail = false;
                    }
                    catch (Exception ex)
                    {
                        // A failure here is logged; if the snapshot itself failed, bmp stays null
                        // and the library entry is left unchanged below.
                        LogHost.Default.Error(ex, ex.Message, nameof(RefreshMediaItemThumbnail));
                    }
                });

                if (bmp != null)
                {
                    vm.Thumbnail = bmp;
                    vm.HasThumbnail = true;
                    if(vm is WebViewModel)
                    {
                        (vm as WebViewModel).HasPermanentThumb = true;
                    }
                }

                // The entry was un-held at the start; clearing CurrentHeldMediaItem completes the
                // release.
                this.ViewModel.LibraryViewModel.CurrentHeldMediaItem = null;
            }
            finally
            {
                LibraryDragDrop.LibraryLockDelta = false;
                LibraryDragDrop.CancelDragDrop();
            }
        }

        /// <summary>
        /// Copies the live address of a web link's most recently touched canvas instance back into
        /// its shortcut file, then refreshes the entry. The instance is matched by path, ignoring
        /// case. With no instance on the canvas, or no address, an information box is shown and
        /// nothing is written. After a successful write it deletes the cached thumbnails, resets
        /// the thumbnail flags, and reloads the link through LoadUrl. Finally it calls
        /// RefreshMediaItemThumbnail with the same sender and event.
        /// </summary>
        private async void RefreshWebLinkUrl(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (ViewModel == null) return;

            var element = sender as FrameworkElement;
            if (element == null) return;

            var vm = element.DataContext as WebViewModel;
            if (vm == null) return;

            var messageBoxService = Locator.Current.GetService<IStandardMessageBoxService>();

            try
            {
                LibraryDragDrop.LibraryLockDelta = true;

                // find the canvas content whose url matches this weblink
                UserControl? shellCV = Fennedor.Helpers.Util.GetVisualAncestor<UserControl>(this, "ShellCV");
                UIElement? findChildOriginElement = null;

                if (shellCV == null)
                    return;

                if (AppInfo.Instance.CurrentApp == AppID.Scribble)
                    findChildOriginElement = VisualUtility.FindChild(shellCV, "Scribble_ScatterView") as Fennedor.Reactiv.Controls.ScatterView;
                else
                    findChildOriginElement = VisualUtility.FindChild(shellCV, "PART_ScatterView") as Fennedor.Reactiv.Controls.ScatterView;

                if (findChildOriginElement == null)
                    return;

                var scatterView = findChildOriginElement as Fennedor.Reactiv.Controls.ScatterView;

                var mainCanvasChildren = scatterView.MainCanvas.Children;
                Fennedor.Reactiv.Controls.ScatterViewItem? currentlySelectedItem = null;
                int timeStamp = -1;

                // find the most recently touched item that references this same url
                foreach (var childElement in mainCanvasChildren)
                {
                    if (childElement is not Fennedor.Reactiv.Controls.ScatterViewItem scatterItem)
                        continue;

                    if (scatterItem.DataContext is not Fennedor.Reactiv.ViewModels.WebViewModel canvasWebVm)
                        continue;

                    if ( !string.IsNullOrEmpty(vm?.AbsolutePath) && string.Equals(vm.AbsolutePath, canvasWebVm.AbsolutePath, StringComparison.OrdinalIgnoreCase))
                    {
                        if (scatterItem.LastTimeTouched > timeStamp)
                        {
                            timeStamp = scatterItem.LastTimeTouched;
                            currentlySelectedItem = scatterItem;
                        }
                    }
                }

                if (currentlySelectedItem == null)
                {
                    var result = await messageBoxService.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("NoActiveInstanceOnCanvas"), LocalizationProviderHelper.GetLocalizedValue<string>("UpdateURL"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);
                    return;
                }

                // get the current url from the canvas instance
                var cvWebVm = currentlySelectedItem.DataContext as WebViewModel;
                string? currentUrl = cvWebVm?.Address;

                if (string.IsNullOrWhiteSpace(currentUrl))
                {
                    var result = await messageBoxService.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("NoURLFound"), LocalizationProviderHelper.GetLocalizedValue<string>("UpdateURL"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);
                    return;
                }

                // local function to attempt writing, retrying while the file is in use
                bool saveSucceeded = false;
                // TryWrite captures saveSucceeded and lastWriteError, so the checks after the
                // impersonated call read the outcome of its last attempt.
                Exception? lastWriteError = null;

                // Up to five attempts, stopping at the first success. Each attempt clears the
                // ReadOnly attribute if set, rewrites the URL line, writes the file and syncs it
                // through Workspace.SyncFileAsync. Any exception is recorded, and
                // ReactivSuite.WaitForFileFreedAsync is awaited before the next attempt.
                async Task TryWrite()
                {
                    for (int attempt = 0; attempt < 5 && !saveSucceeded; attempt++)
                    {
                        try
                        {
                            // clear ReadOnly before writing
                            if (File.Exists(vm.AbsolutePath))
                            {
                                try
                                {
                                    var attrib = File.GetAttributes(vm.AbsolutePath);
                                    if ((attrib & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                    {
                                        File.SetAttributes(vm.AbsolutePath, attrib & ~FileAttributes.ReadOnly);
                                    }
                                }
                                catch { /* ignore, the write below reports failures */ }
                            }

                            //load from disk and perform a raw one-line parse
                            var existingXml = await Fennedor.Helpers.IO.File.ReadAllTextAsync(vm.AbsolutePath);
                            // The file's own line ending is kept: CRLF if any appears, otherwise
                            // LF. Splitting [InternetShortcut] CRLF URL=old CRLF on both endings
                            // gives three parts, the last one empty, so joining them again keeps
                            // the trailing newline.
                            var lineEnding = existingXml.Contains("\r\n") ? "\r\n" : "\n";

                            var outputLines = existingXml.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                            var replacedUrlLine = false;

                            //swap out first URL= assignment found with current instance URL
                            for (int i = 0; i < outputLines.Length; i++)
                            {
                                // Spaces are stripped only for the test, so a line such as URL =
                                // old matches. The replacement is written as URL= followed by the
                                // address, with no spacing, and only the first matching line is
                                // changed.
                                var nonWhitespaceLine = outputLines[i].Replace(" ", String.Empty);
                                if (nonWhitespaceLine.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                                {
                                    outputLines[i] = "URL=" + currentUrl;
                                    replacedUrlLine = true;
                                    break;
                                }
                            }

                            //insert into [InternetShortcut] section if missing
                            if (!replacedUrlLine)
                            {
                                // Without a URL line, the address goes right after the
                                // [InternetShortcut] header, matched ignoring case and surrounding
                                // whitespace. With no header either, a header and a URL line are
                                // appended at the end.
                                int insertIndex = -1;
                                for (int i = 0; i < outputLines.Length; i++)
                                {
                                    if (outputLines[i].Trim().Equals("[InternetShortcut]", StringComparison.OrdinalIgnoreCase))
                                    {
                                        insertIndex = i + 1;
                                        break;
                                    }
                                }

                                if (insertIndex >= 0)
                                {
                                    var tmp = new List<string>(outputLines);
                                    tmp.Insert(insertIndex, "URL=" + currentUrl);
                                    outputLines = tmp.ToArray();
                                }
                                else
                                {
                                    // no section found, append it at the end
                                    outputLines = new List<string>(outputLines) { "[InternetShortcut]", "URL=" + currentUrl }.ToArray();
                                }
                            }

                            var newXml = string.Join(lineEnding, outputLines);

                            //write back to disk
                            await Fennedor.Helpers.IO.File.WriteAllTextAsync(vm.AbsolutePath, newXml);
                            await Fennedor.Helpers.IO.Workspace.SyncFileAsync(vm.AbsolutePath);
                            saveSucceeded = true;
                        }
                        catch (Exception ex)
                        {
                            lastWriteError = ex;
                            await ReactivSuite.WaitForFileFreedAsync(vm.AbsolutePath);
                        }
                    }
                }

                // execute impersonated write logic
                await AppInfo.Instance.ActiveUser.Impersonate(() => TryWrite());

                // After five failed attempts, the user sees the path and the last exception is
                // logged; the view model keeps its old address.
                if (!saveSucceeded)
                {
                    var writeErrorResult = await messageBoxService.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("WebLinkFailedToSave") + ": " + vm.AbsolutePath, LocalizationProviderHelper.GetLocalizedValue<string>("UpdateURL"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true);
                    LogHost.Default.Error(lastWriteError, "RefreshWebLinkUrl failed to write: " + vm.AbsolutePath, nameof(RefreshWebLinkUrl));
                    return;
                }

                // Update the target vm and refresh thumbnail
                vm.Address = currentUrl;
                // Two possible cache locations are cleared: one from
                // ReactivSuite.GetCacheFilePath, and one in the cache folder named after the
                // entry's Name. Failures are ignored, so a leftover file does not stop the
                // refresh.
                try
                {
                    //delete the cached thumb so the next refresh forces a new snapshot
                    var cacheFilename = ReactivSuite.GetCacheFilePath(vm.AbsolutePath, ".png");
                    if (Fennedor.Helpers.IO.File.Exists(cacheFilename))
                    {
                        await Fennedor.Helpers.IO.File.DeleteAsync(cacheFilename);
                    }

                    var fileToCache2 = Path.Combine(Fennedor.Helpers.IO.Util.CreateCacheName(Path.GetDirectoryName(vm.AbsolutePath)), vm.Name + ".png");
                    if (Fennedor.Helpers.IO.File.Exists(fileToCache2))
                    {
                        await Fennedor.Helpers.IO.File.DeleteAsync(fileToCache2);
                    }
                }
                catch
                {
                    // ignore cache deletion issues
                }

                // Clearing both flags sends RefreshMediaItemThumbnail down its first-thumbnail
                // branch for web links, which builds the cache folder without deleting a file
                // again.
                vm.HasThumbnail = false;
                if (vm is WebViewModel)
                {
                    ((WebViewModel)vm).HasPermanentThumb = false;
                }

                await vm.LoadUrl.Execute(vm.AbsolutePath);
                vm.ResolveRelativePath();

                // Not awaited: RefreshMediaItemThumbnail is async void, so the rest of its work
                // continues after this method returns.
                RefreshMediaItemThumbnail(sender, e);
            }
            finally
            {
                LibraryDragDrop.LibraryLockDelta = false;
                LibraryDragDrop.CancelDragDrop();
            }
        }
        #endregion

        private void LibraryBackgroundMouseDown(object sender, MouseButtonEventArgs e)
        {
            //If clicked on the library background -- set IsHeld state to false
            CancelHeldItem();
        }

        #region LibraryTray Collapse / Expand Interactions

        /// <summary>
        /// Toggles on a genuine mouse release only; releases promoted from stylus or touch are
        /// dropped here and handled by their own handlers.
        /// </summary>
        private void LibraryTrayTapArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!IsActualMouseInput(e))
            {
                return;
            }

            ToggleLibraryTrayFromTap();
        }

        /// <summary>
        /// Touch toggle that skips touches synthesised from the mouse, so one mouse click does not
        /// toggle twice.
        /// </summary>
        private void LibraryTrayTapArea_TouchUp(object sender, TouchEventArgs e)
        {
            if (IsMousePromotedTouch(e))
            {
                return;
            }

            ToggleLibraryTrayFromTap();
        }

        /// <summary>
        /// Stylus toggle for the tip only; the inverted end and non-stylus devices are ignored.
        /// </summary>
        private void LibraryTrayTapArea_StylusUp(object sender, StylusEventArgs e)
        {
            if (e.StylusDevice == null || !InputHelpers.IsStylus(e.StylusDevice) || e.Inverted)
            {
                return;
            }

            ToggleLibraryTrayFromTap();
        }

        /// <summary>
        /// Flips the library's collapsed state with overrideCollapseState set. It does nothing in
        /// the VisualFX app, when UseCleanUI is on, or without a LibraryViewModel.
        /// </summary>
        private void ToggleLibraryTrayFromTap()
        {
            if (AppInfo.Instance.CurrentApp == AppID.VisualFX)
            {
                return;
            }

            // Resolved again here; this local shadows the playerSettings field.
            var playerSettings = Locator.Current.GetService<PlayerSettings>();
            if (playerSettings?.UseCleanUI ?? false)
            {
                return;
            }

            var libraryViewModel = ViewModel?.LibraryViewModel;
            if (libraryViewModel == null)
            {
                return;
            }

            libraryViewModel.SetLibraryCollapsedState(!libraryViewModel.Collapsed, overrideCollapseState: true);
        }

        #endregion

        #region Helper Functions
        /// <summary>
        /// Releases the held item, clearing IsHeld before the reference so the item that was held
        /// is the one updated. It does nothing when there is no view model, library view model or
        /// held item.
        /// </summary>
        void CancelHeldItem()
        {
            if (this.ViewModel?.LibraryViewModel?.CurrentHeldMediaItem != null)
            {
                this.ViewModel.LibraryViewModel.CurrentHeldMediaItem.IsHeld = false;
                this.ViewModel.LibraryViewModel.CurrentHeldMediaItem = null;
            }
        }



        /// <summary>
        /// WPF attaches a StylusDevice to mouse events promoted from stylus or touch, so a null
        /// StylusDevice marks a real mouse.
        /// </summary>
        private bool IsActualMouseInput(MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null)
                return false;
            return true;
        }

        /// <summary>
        /// True only for touch events raised by Fennedor.Core.MouseTouchDevice with IsMouse set;
        /// other touch devices give false.
        /// </summary>
        private bool IsMousePromotedTouch(TouchEventArgs e)
        {
            var td = e.TouchDevice as Fennedor.Core.MouseTouchDevice;
            return td != null && td.IsMouse;
        }

        #endregion

        #region Main Content Events

        /// <summary>
        /// Stylus moves feed the shared move logic only for the tip, not the inverted end.
        /// </summary>
        private void MainContent_PreviewStylusMove(object sender, StylusEventArgs e)
        {
            if (InputHelpers.IsStylus(e.StylusDevice) && !e.Inverted)
            {
                this.MainContent_PreviewPointerMove(sender, new ReactivPointerArgs(e));
            }
        }
        private void MainContent_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            // Equivalent to mouse move, but for touch
            this.MainContent_PreviewPointerMove(sender, new ReactivPointerArgs(e)); 
        }

        /// <summary>
        /// Scrolls the strip for the tracked pointer and keeps the fling estimate current; moves
        /// from other pointers are ignored. ABSDelta adds the absolute step. Once the items are
        /// wider than the view and the travel passes DRAG_DIST_THRESHOLD, drag-and-drop is locked.
        /// The step then joins the delta window, and velocity is taken from the window as traced
        /// below.
        /// </summary>
        private void MainContent_PreviewPointerMove(object? sender, ReactivPointerArgs e)
        {
            if (MousePressed == e.Id)
            {
                Point pos = e.GetPosition(this);
                Vector currentPos = new Vector(pos.X, pos.Y);
                deltaX = lastTouchPos.X - currentPos.X;
                deltaY = lastTouchPos.Y - currentPos.Y;
                ABSDelta += Math.Abs(deltaX);

                // if lib activated to move
                if(ItemContainer.ActualWidth > this.ActualWidth)
                {
                    if (ABSDelta > LibraryDragDrop.DRAG_DIST_THRESHOLD)
                    {
                        LibraryDragDrop.LibraryLockDelta = true;
                    }
                }

                // add detla x to list
                if (deltas.Count > 10)
                {
                    deltas.RemoveAt(0);
                }

                deltas.Add(deltaX);

                //get average delta
                double avg = deltas.Average();
                double highest = deltas[deltas.Count - 1];

                //highest value in list
                deltas.ForEach(x => {
                    if (avg > 0)
                    {
                        if(highest.CompareTo(x) < 0)
                        {
                            highest = x;
                        }
                    }
                    else
                    {
                        if (highest.CompareTo(x) > 0)
                        {
                            highest = x;
                        }
                    }
                });

                
                if(highest > avg)
                {
                    velocity = highest;
                }
                else
                {
                    velocity = avg;
                }

                // The scroll step is truncated to whole pixels, so a 0.8-pixel move does not
                // scroll by itself, though it still counts toward ABSDelta and the window.
                ItemsListScrollViewer.ScrollToHorizontalOffset(ItemsListScrollViewer.HorizontalOffset + (int)deltaX);
                lastTouchPos = currentPos;
            }
        }

        /// <summary>
        /// Stylus presses start scrolling only from the tip.
        /// </summary>
        private void MainContent_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            if (InputHelpers.IsStylus(e.StylusDevice) && !e.Inverted)
            {
                this.MainContent_PreviewPointerDown(sender, new ReactivPointerArgs(e)); 
            }
        }

        private void MainContent_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            // Equivalent to mouse down, but for touch
            this.MainContent_PreviewPointerDown(sender, new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Starts tracking a pointer for scrolling. A press with no touch over the item strip
        /// releases the held item. For mouse-backed pointers, only a left-button press counts. Only
        /// the first pointer is tracked, and presses from other pointers meanwhile are ignored.
        /// Setting MousePressed halts any coasting, and the press point and ABSDelta are reset for
        /// the new gesture.
        /// </summary>
        private void MainContent_PreviewPointerDown(object sender, ReactivPointerArgs e)
        {
            if (!ItemsListScrollViewer.AreAnyTouchesOver)
            {
                CancelHeldItem();
            }

            if (e.Device is MouseTouchDevice && e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            if (MousePressed == -1)
            {
                MousePressed = e.Id;
                Point p = e.GetPosition(this);
                lastTouchPos = new Vector(p.X, p.Y);
                ABSDelta = 0;
               
            }
        }

        /// <summary>
        /// Unlike presses and moves, stylus releases are forwarded for the inverted end as well. A
        /// pointer that never began tracking is dropped by the id check.
        /// </summary>
        private void MainContent_PreviewStylusUp(object sender, StylusEventArgs e)
        {
            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                this.MainContent_PreviewPointerUp(sender, new ReactivPointerArgs(e));
            }
        }

        private void MainContent_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            // Equivalent to mouse up, but for touch
            this.MainContent_PreviewPointerUp(sender, new ReactivPointerArgs(e));
        }

        /// <summary>
        /// Ends tracking for the pointer that started it; for a mouse-backed pointer, the left
        /// button must already be released. Setting MousePressed to -1 starts the inertia loop with
        /// the last computed velocity.
        /// </summary>
        private void MainContent_PreviewPointerUp(object sender, ReactivPointerArgs e)
        {
            if (MousePressed == e.Id)
            {
                if (e.Device is MouseTouchDevice && e.LeftButton != MouseButtonState.Released)
                {
                    return;
                }

                MousePressed = -1;
                cumulativeDelta = 0.0;
            }
        }

        private void MainContent_TouchLeave(object sender, TouchEventArgs e)
        {
            // Equivalent to mouse leave, but for touch
            this.MainContent_PointerLeave(sender, new ReactivPointerArgs(e));
        }

        private void MainContent_MouseLeave(object sender, MouseEventArgs e)
        {
            this.MainContent_PointerLeave(sender, new ReactivPointerArgs(e));
        }

        private void MainContent_StylusLeave(object sender, StylusEventArgs e)
        {
            if (InputHelpers.IsStylus(e.StylusDevice))
            {
                this.MainContent_PointerLeave(sender, new ReactivPointerArgs(e));
            }
        }

        /// <summary>
        /// Leaving with the tracked pointer ends tracking like a release and starts inertia, but
        /// without the button check used on release.
        /// </summary>
        private void MainContent_PointerLeave(object? sender, ReactivPointerArgs e)
        {
            if (MousePressed == e.Id)
            {
                MousePressed = -1;
                cumulativeDelta = 0.0;
            }
        }

        #endregion

        /// <summary>
        /// This method adds a ScatterViewItem to the Stage ScatterView for scribble and stage ViewModels
        /// Final position set will set in center of ScatterView Viewport Rect
        /// </summary>
        /// <param name="mivm"></param>
        private void AddScatterViewItemToScatterView(MediaItemViewModel mivm)
        {
            UserControl? shellCV = Fennedor.Helpers.Util.GetVisualAncestor<UserControl>(this, "ShellCV");
            if (shellCV == null)
            {
                return;
            }

            ScatterView? scatterView = null;
            if (AppInfo.Instance.CurrentApp == AppID.Scribble)
            {
                scatterView = VisualUtility.FindChild(shellCV, "Scribble_ScatterView") as ScatterView;

                // In Scribble the position comes from AdjustCameraPosition on the Scribble canvas.
                // The override flags are set only when a last scatter position and item bounds are
                // both recorded and the item is not a sticky note. The item is then added.
                Point finalSetPosition = ScatterViewHelper.AdjustCameraPosition(scatterView, shellCV.ActualWidth, shellCV.ActualHeight, shellCV.RenderSize.Width, shellCV.RenderSize.Height);

                if (ScatterViewHelper.LAST_SCRIBBLE_SCATTER_POS.HasValue)
                {
                    if (ScatterViewHelper.LAST_SCRIBBLE_SCATTERITEM_BOUNDS.HasValue && !(mivm is StickyNoteViewModel))
                    {
                        ScatterViewHelper.OVERRIDE_SCRIBBLE_POS_FLAG = true;
                        ScatterViewHelper.OVERRIDE_SCRIBBLE_SIZE_FLAG = true;
                    }

                }
                ScatterViewHelper.AddScatterItemToScatterView(finalSetPosition, scatterView, mivm);
            }
            else
            {
                // Every other app uses PART_ScatterView, but the override flags are set only when
                // the app is Stage and a last Stage position and bounds both exist.
                scatterView = VisualUtility.FindChild(shellCV, "PART_ScatterView") as ScatterView;
                Point finalSetPosition = ScatterViewHelper.AdjustCameraPosition(scatterView, shellCV.ActualWidth, shellCV.ActualHeight, shellCV.RenderSize.Width, shellCV.RenderSize.Height);

                if (AppInfo.Instance.CurrentApp == AppID.Stage && ScatterViewHelper.LAST_STAGE_SCATTER_POS.HasValue)
                {
                    if (ScatterViewHelper.LAST_STAGE_SCATTERITEM_BOUNDS.HasValue && !(mivm is StickyNoteViewModel))
                    {
                        ScatterViewHelper.OVERRIDE_STAGE_POS_FLAG = true;
                        ScatterViewHelper.OVERRIDE_STAGE_SIZE_FLAG = true;
                    }
                }
                ScatterViewHelper.AddScatterItemToScatterView(finalSetPosition, scatterView, mivm);
            }
        }

        /// <summary>
        /// Standard dispose pattern: only an explicit Dispose disposes the subscriptions. The
        /// finalizer path just marks the instance disposed, since the disposables are managed
        /// objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (this.disposables != null && !this.disposables.IsDisposed)
                    {
                        this.disposables.Dispose();
                    }
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Calls Dispose(false), which touches no managed state.
        /// </summary>
        ~LibraryMediaTabView()
        {
            Dispose(false);
        }
    
        /// <summary>
        /// Disposes the subscriptions and suppresses the finalizer, which has nothing left to do.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Adds a hover marquee to names too wide for their grid; names narrower than the grid
        /// minus the icon width are left alone. On mouse enter, the text slides left by its
        /// overflow plus 30 pixels at 50 pixels per second. At the end it is held for 2 seconds,
        /// snapped back, held another 2 seconds and replayed until the mouse leaves. A binding
        /// target update or Unloaded detaches the handlers. FileNameChangedEvent calls it with a
        /// null event.
        /// </summary>
        private void TextBlock_Loaded(object sender, RoutedEventArgs e)
        {
            TimeSpan startDelay = TimeSpan.FromSeconds(2);
            // retrieve the TextBlock
            var textBlock = sender as TextBlock;


            if (textBlock == null)
            {
                return;
            }

            // and retrieve the Grid in which it's placed (may or may not be the direct parent)
            var parentGrid = Fennedor.Helpers.Util.GetVisualAncestor<Grid>(textBlock);

            // Get the data context
            object o = textBlock.DataContext;

            if (o != null)
            {
                // For these item types the name's nearest grid is not the one measured against, so
                // the grid above it is used instead.
                if (o is VideoItemViewModel || o is ImageViewModel || o is DocumentViewModel || o is SpreadsheetViewModel)
                {
                    // If it's an VideoItemViewModel, we need to get the parent of the parent
                    parentGrid = parentGrid.Parent as Grid;
                }
            }

            // no parent -> nothing to do...
            if (parentGrid == null)
            {
                return;
            }

            // ignore all TextBlocks on which no text needs to be displayed
            if (textBlock.ActualWidth < (parentGrid.ActualWidth - itemTypeIconWidth))
            {
                return;
            }

            // Example: text 220 wide in a 150-wide grid slides to -(220 + 30 - 150) = -100 over
            // |220 - 150| / 50 = 1.4 seconds. The 30-pixel offset counts in the end position but
            // not in the duration.
            var offset = 30;
            var toValue = -(textBlock.ActualWidth + offset - parentGrid.ActualWidth);

            // otherwise attach a TranslateTransform...
            var translateTransform = new TranslateTransform();
            textBlock.RenderTransform = translateTransform;

            // ... and animate it to make the text visible
            var doubleAnimation = new DoubleAnimation()
            {
                From = 0,
                To = toValue,
                FillBehavior = FillBehavior.Stop
            };

            int doubleAnimationSpeed = 50; // pixels per second
            Duration doubleAnimationFinalDuration = TimeSpan.FromSeconds(Math.Abs(textBlock.ActualWidth - parentGrid.ActualWidth) / doubleAnimationSpeed);
            doubleAnimation.Duration = doubleAnimationFinalDuration;

            bool cancelNext = false;
            EventHandler completedHandler = null;

            // FillBehavior.Stop returns X to its base value when the animation ends, so the
            // handler sets X to the end value itself for the pause. cancelNext, set on mouse
            // leave, stops the replay after the second pause.
            completedHandler = async (o, ev) =>
            {
                if (translateTransform == null)
                {
                    doubleAnimation.Completed -= completedHandler;
                    return;
                }

                // hold the end position for a moment
                translateTransform.X = toValue;

                await Task.Delay(startDelay);

                if (translateTransform == null)
                {
                    doubleAnimation.Completed -= completedHandler;
                    return;
                }

                translateTransform.X = 0;

                await Task.Delay(startDelay);

                if (translateTransform == null)
                {
                    doubleAnimation.Completed -= completedHandler;
                    return;
                }

                // and animate it again
                if (cancelNext)
                {
                    return;
                }

                translateTransform.BeginAnimation(TranslateTransform.XProperty, doubleAnimation);
            };

            MouseEventHandler mouseEnterHandler = (sender, ev) =>
            {
                cancelNext = false;
                if (translateTransform != null)
                {
                    // Each mouse enter attaches completedHandler again and each leave detaches one
                    // copy. Leave also sets cancelNext and removes the running animation from X.
                    doubleAnimation.Completed += completedHandler;
                    translateTransform.BeginAnimation(TranslateTransform.XProperty, doubleAnimation);
                }
            };

            MouseEventHandler mouseLeaveHandler = (sender, ev) =>
            {
                if (translateTransform != null)
                {
                    cancelNext = true;
                    doubleAnimation.Completed -= completedHandler;
                    translateTransform.BeginAnimation(TranslateTransform.XProperty, null);
                }
            };

            parentGrid.MouseEnter += mouseEnterHandler;
            parentGrid.MouseLeave += mouseLeaveHandler;

            if (translateTransform == null)
            {
                doubleAnimation.Completed -= completedHandler;
                return;
            }

            // Clean up animation and event handlers when no longer needed
            EventHandler<DataTransferEventArgs> cleanup = null;
            // Detaches the completed handler, drops the animation, and removes both hover handlers
            // and itself from TargetUpdated. It runs on TargetUpdated or Unloaded, so a name
            // change or an unload stops the marquee for that TextBlock.
            cleanup = new EventHandler<DataTransferEventArgs>((o, ev) =>
            {
                if (doubleAnimation != null)
                {
                    doubleAnimation.Completed -= completedHandler;
                    doubleAnimation = null;
                }

                if (textBlock != null)
                {
                    textBlock.TargetUpdated -= cleanup;
                }

                if (parentGrid != null)
                {
                    parentGrid.MouseEnter -= mouseEnterHandler;
                    parentGrid.MouseLeave -= mouseLeaveHandler;
                }
            });

            // Register cleanup on events that indicate we're done
            textBlock.TargetUpdated += cleanup;
            textBlock.Unloaded += (o, ev) => cleanup(null, null);
        }

        /// <summary>
        /// After a name binding update, waits 100 ms and sets up the marquee again for the new
        /// text. It passes a null event, which TextBlock_Loaded does not read.
        /// </summary>
        private async void FileNameChangedEvent(object sender, DataTransferEventArgs e)
        {
            // dirty code hack
            await Task.Delay(100);
            TextBlock_Loaded(sender, null);
        }

        /// <summary>
        /// Widens ItemsList to fill the second column when the folders and items together are
        /// narrower than it; otherwise sizes it to the item panel. Example: column 1000, folder
        /// list 300 and panel 400 total 700, which is under 1000, so ItemsList becomes 1000 - 300 =
        /// 700. A column width of NaN counts as 0.
        /// </summary>
        private void MediaItemsPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            StackPanel popPanel = sender as StackPanel;

            double gridColumnWidth = double.IsNaN(ItemsGrid_Column2.Width.Value) ? 0.0 : ItemsGrid_Column2.Width.Value;
            if (popPanel is not null)
            {
                // check if folder list width + popPanel width is narrower than the whole grid 
                if ((FolderList.ActualWidth + popPanel.ActualWidth) < gridColumnWidth)
                {
                    // add the difference to make media list wider to take up the empty space
                    double stretch = gridColumnWidth - FolderList.ActualWidth;

                    if (stretch > 0)
                    {
                        ItemsList.Width = stretch;
                    }
                }
                else
                {
                    // otherwise, stretch the ItemList width to the width of itself
                    ItemsList.Width = popPanel.ActualWidth;
                }
            }
        }

        /// <summary>
        /// Scales the first row of the loaded grid, 40 pixels at factor 1.0.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            Grid sourceGrid = sender as Grid;
            PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();

            sourceGrid.RowDefinitions[0].Height = new GridLength(40 * playerSettings.UIScaleFactor);
        }

        /// <summary>
        /// Folder name text: 18 points and capped at 150 pixels wide at factor 1.0, both scaled.
        /// </summary>
        private void TextBlock_Loaded_1(object sender, RoutedEventArgs e)
        {
            TextBlock tb = sender as TextBlock;
            PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();
            tb.FontSize = 18 * playerSettings.UIScaleFactor;
            tb.MaxWidth = 150 * playerSettings.UIScaleFactor;
        }

        /// <summary>
        /// Scales the second row of the folder grid, 90 pixels at factor 1.0.
        /// </summary>
        private void FolderListGrid_Loaded(object sender, RoutedEventArgs e)
        {
            Grid g = sender as Grid;
            PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();
            g.RowDefinitions[1].Height = new GridLength(90 * playerSettings.UIScaleFactor);
        }

        /// <summary>
        /// Opens the sort list above the combo box and shifts it by the size difference the scale
        /// factor introduces; a 200-wide box at factor 1.5 gets a horizontal offset of 200 - 300 =
        /// -100. The template must be applied, since PART_Popup is looked up in it.
        /// </summary>
        private void SortingComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();

            Popup popup = (Popup)comboBox.Template.FindName("PART_Popup", comboBox);
            popup.Placement = PlacementMode.Top;
            popup.HorizontalOffset = comboBox.ActualWidth - (comboBox.ActualWidth * playerSettings.UIScaleFactor);
            popup.VerticalOffset = comboBox.ActualHeight - (comboBox.ActualHeight * playerSettings.UIScaleFactor);

        }
        /// <summary>
        /// Sizes the icon 25 pixels square at factor 1.0.
        /// </summary>
        private void Reactiv_Loaded(object? sender, RoutedEventArgs e)
        {
            FrameworkElement? icon = sender as Fennedor.Controls.ReactivIcon;
            PlayerSettings playerSettings = Locator.Current.GetService<PlayerSettings>();
            icon.Width = 25 * playerSettings.UIScaleFactor;
            icon.Height = 25 * playerSettings.UIScaleFactor;
        }

        /// <summary>
        /// Clears the folder list selection half a second after it changes, so no folder stays
        /// selected and choosing the same folder again raises SelectionChanged again. Setting
        /// SelectedIndex to -1 re-enters this handler, which then clears an already empty
        /// selection.
        /// </summary>
        private async void FolderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var ListView = sender as ListView;

            await Task.Delay(500);
            if (ListView != null)
            {
                ListView.SelectedIndex = -1;
            }

        }
        private void OnViewLoaded(object? sender, RoutedEventArgs e)
        {
            // Initialize the unified double-click manager for this view
            // Pass IsOurItem to only accept items that belong to this view's collections
            // This allows multiple library UserControls to coexist without interference
            SelectedItemDoubleClickManager.Initialize(this, IsOurItem);
        }

        private void OnViewUnloaded(object? sender, RoutedEventArgs e)
        {
            // Clean up the double-click tracking when view is unloaded
            SelectedItemDoubleClickManager.Cleanup();
        }

        /// <summary>
        /// Determines if an item belongs to this view's collections
        /// Used to isolate double-click manager instances across multiple library UserControls
        /// </summary>
        private bool IsOurItem(object? item)
        {
            // Check if item is a MediaItemViewModel in our CurrentItems collection
            if (item is MediaItemViewModel mediaItem)
            {
                // Checks membership in the current collections, so an item from another library
                // view is rejected, as is any item when ViewModel or the collection is null.
                return ViewModel?.CurrentItems?.Contains(mediaItem) == true;
            }

            // Check if item is a FolderViewModel in our CurrentFolders collection
            if (item is FolderViewModel folderItem)
            {
                return ViewModel?.CurrentFolders?.Contains(folderItem) == true;
            }

            return false;
        }


    }
}
