/*
 * Hosts media items as ScatterViewItem containers on a canvas taken from the control template, and
 * arranges or removes them in response to message-bus events. The constructor subscribes to grid,
 * speech-layout, removal and full-screen events for the control's whole life, while
 * ScatterView_Loaded adds a second group of subscriptions that Unloaded clears and the next Loaded
 * rebuilds. OnApplyTemplate must run before most methods do useful work, because it sets
 * MainCanvas, the rectangle and the IsStage/IsWebcamScatterView flags from the control's Name.
 * Speech layouts are shared between a media instance and a webcam instance through static fields:
 * each records its scaled item width and itself, and CenterMedia then re-runs both layouts with a
 * centring offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using ReactiveUI;
using LL = System.Linq.Enumerable;
using Fennedor.Helpers;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv.Controls.Interfaces;
using Fennedor.Reactiv.Events;
using Fennedor.Views;
using Fennedor.Reactiv.Views;
using Fennedor.Reactiv.ViewModels.Speech;
using Fennedor.Controls;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Services;
using Fennedor.Services;
using Splat;

namespace Fennedor.Reactiv.Controls
{
    /// <summary>
    /// A Selector whose generated containers are ScatterViewItem instances, plus layout and removal
    /// helpers; it implements IDisposable so the subscriptions made in the constructor and
    /// OnApplyTemplate can be released.
    /// </summary>
    public class ScatterView : Selector, IDisposable
    {
        /// <summary>
        /// Compared with Name in OnApplyTemplate to mark this instance as the webcam view; the
        /// other recognised name marks the stage view, and any other name gives neither role.
        /// </summary>
        public static readonly string WebCamScatterViewName = "PART_ScatterView_WebCams";

        /// <summary>
        /// Set in OnApplyTemplate by searching down from the shell's root grid; SetPanelSize reads
        /// its ActualHeight when the library is pinned and open, and the Remove All prompt searches
        /// it for its anchor button.
        /// </summary>
        public ViewModelViewHost LibraryView { get; private set; }
        /// <summary>
        /// Canvas template part that holds the ScatterViewItem children; almost every method
        /// returns early while it is null, that is before OnApplyTemplate or when the template has
        /// no such part.
        /// </summary>
        public Canvas MainCanvas;
        /// <summary>
        /// Template part shown by SetVisible and hidden by SetCollapsed; IsRectangleEnabled tracks
        /// which of the two states it is in.
        /// </summary>
        public Rectangle rectangle;

        /// <summary>
        /// Last result of UpdateBounds: the descendant bounds of MainCanvas, or an empty rect at
        /// the origin when the canvas has no children.
        /// </summary>
        public Rect CurrentBounds { get; private set; }

        /// <summary>
        /// Usable layout area, recomputed by SetPanelSize before each grid or speech arrangement
        /// and read by SetVisible; both dimensions are at least 1.
        /// </summary>
        public Size PanelSize;
        public bool IsRectangleEnabled { get; private set; }

        /// <summary>
        /// Both flags come from Name in OnApplyTemplate; GridStack needs IsStage, while
        /// SpeechGridAlign and the parameterless RemoveAll need one of the two.
        /// </summary>
        public bool IsStage { get; private set; }
        public bool IsWebcamScatterView { get; private set; }

        /// <summary>
        /// Horizontal shift added to webcam and media positions in speech layouts; CenterMedia sets
        /// it for one centring pass and puts it back to 0, and being static it is seen by both
        /// instances.
        /// </summary>
        private static double mediaOffset = 0;

        /// <summary>
        /// Highest z-index in use, starting at 1; raised from the view models' ZIndex values when
        /// an AllScatterItemsLoadedEvent matches this view's data context and the maximum found is
        /// above 0.
        /// </summary>
        public int CurrentMaximumZIndex { get; set; } = 1;
        public bool PreventHandlingNewContainerSelection { get; set; }

        /// <summary>
        /// Static share of the speech window width given to the webcam; SpeechGridAlign resets it
        /// for each alignment and may then reduce it, and the webcam scale and media position
        /// helpers read it.
        /// </summary>
        static double webCamScreenSpacePercentage = 0.35;
        /// <summary>
        /// Static share of the speech window width given to media; it starts as the complement of
        /// the webcam share (0.65) and is recomputed by calculateMediaItemScreenPercentage and the
        /// alignment switch in SpeechGridAlign.
        /// </summary>
        static double speechMediaScreenPercentage = 1 - ScatterView.webCamScreenSpacePercentage;
        /// <summary>
        /// Static area available to speech layouts, filled by calculateSpeechWindow inside
        /// SpeechGridAlign; it stays 0 by 0 until the first speech layout runs.
        /// </summary>
        static Size speechWindowSize = new Size(0, 0);

        /// <summary>
        /// Subscriptions from the constructor and OnApplyTemplate; they survive Unloaded and are
        /// released only by Dispose.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Subscriptions from ScatterView_Loaded; Unloaded clears them so the next Loaded adds a
        /// fresh set instead of stacking duplicates.
        /// </summary>
        private CompositeDisposable scatterLoadedDisp = new CompositeDisposable();

        #region VM init
#nullable enable
        /// <summary>
        /// Points the default style key at this type so the control takes its own themed template,
        /// which is where the named parts that OnApplyTemplate looks up come from.
        /// </summary>
        static ScatterView()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ScatterView), new FrameworkPropertyMetadata(typeof(ScatterView)));
        }

        /// <summary>
        /// Everything subscribed here goes into disposables and stays active for the control's
        /// lifetime, independent of whether it is currently loaded.
        /// </summary>
        public ScatterView()
        {
            // The Loaded/Unloaded pair manage scatterLoadedDisp, so the loaded-only subscriptions
            // follow the control in and out of the visual tree.
            Unloaded += ScatterViewUnloaded;
            Loaded += ScatterView_Loaded;

            // A grid-align request re-stacks the items into a grid; GridStack itself returns
            // unless this is the stage view and the canvas has children.
            disposables.Add(MessageBus.Current
                            .Listen<GridAlignEvent>()
                            .ObserveOn(RxApp.MainThreadScheduler)
                            .Subscribe((e) =>
                            {
                                UIThreadHelper.Run(() => GridStack());
                            }));

            // Speech layout request: it waits for media to arrive, lays out, fades the view in,
            // moves focus on the stage, and finally tells the shell the queued work is done.
            disposables.Add(MessageBus.Current
                              .Listen<SpeechAlignEvent>()
                              .ObserveOn(RxApp.MainThreadScheduler)
                              .Subscribe(async (e) =>
                              {
                                  var scvm = Locator.Current.GetService<IShellContentViewModel>();
                                  // The event is handled only in a workspace, for one particular
                                  // app branding, or while the shell shows a scribble view;
                                  // otherwise the handler returns without laying out and without
                                  // calling DeQueueIsBusy.
                                  if (!scvm.InWorkspace && AppInfo.Instance.CurrentAppBranding != AppID.Iolens && !(scvm.CurrentViewModel is ScribbleViewModel))
                                  {
                                      return;
                                  }
                                  // wait for media to finish loading
                                  await UIThreadHelper.RunAsync(async () =>
                                  {
                                      // Polls every 100 ms for at most eleven checks (i runs from
                                      // 10 down to 0), stopping once the canvas holds at least as
                                      // many children as the event announces; if they never arrive
                                      // the layout runs with whatever is present.
                                      const int MaxWaitIterations = 10;
                                      for (int i = MaxWaitIterations; i >= 0; i--)
                                      {
                                          if (MainCanvas.Children.Count >= e.MediaItamCount)
                                          {
                                              break;
                                          }
                                          await Task.Delay(100);
                                      }
                                  });

                                  // Passing false for the already-centred flag lets this layout
                                  // end with a CenterMedia pass when both the media and webcam
                                  // instances have recorded themselves.
                                  SpeechGridAlign(e.AlignType, e.SkipAnimation, false);

                                  // we allow dom to settle before we reanimate
                                  await Task.Delay(10);

                                  // Any running opacity animation is released first so it can't
                                  // fight the fade to full opacity; waiting OpacityTransitionMs
                                  // lets the fade finish before focus moves.
                                  UIAnimationHelper.ReleaseOpacityAnimator(this);
                                  const int OpacityTransitionMs = 250;
                                  UIAnimationHelper.OpacityToAnimator(this, 1, OpacityTransitionMs);
                                  await Task.Delay(OpacityTransitionMs);

                                  // On the stage view, blackboard mode focuses the stage
                                  // background view, and every other mode focuses the item with
                                  // the highest ZIndex; with no items MaxBy yields null, hence the
                                  // null-conditional call.
                                  if (IsStage)
                                  {
                                      if (e.AlignType == SpeechAlignType.STAGEBlackboardMode)
                                      {
                                          this.FindParent<StageView>()?.BackgroundView.Focus();
                                      }
                                      else
                                      {
                                          LL.MaxBy(MainCanvas.Children.OfType<ScatterViewItem>(), x => x.MIVM.ZIndex)?.Focus();
                                      }
                                  }

                                  // Tells the shell this queued alignment has finished so it can
                                  // take the next one.
                                  scvm.DeQueueIsBusy(scvm);
                              }));
            // Full-screen changes hide or move the other items and restore them afterwards; see
            // ToggleVisAllExcept.
            disposables.Add(Locator.Current.GetService<FullScreenService>()
                              .IsScatterItemFullScreenObservable
                              .Subscribe(x => this.ToggleVisAllExcept(x.IsFullScreen)));

            // Removes the item of the mirrored connection and of the webcam connection named by
            // the event, each with Remove's 250 ms delay; either, both or neither may be set.
            disposables.Add(MessageBus.Current
                              .Listen<RemoveScreenMirrorEvent>()
                              .ObserveOn(RxApp.MainThreadScheduler)
                              .Subscribe((e) =>
                              {
                                  UIThreadHelper.Run(() =>
                                  {
                                      if (e.AirPlayConnection != null)
                                      {
                                          this.Remove(e.AirPlayConnection);
                                      }
                                      if (e.WebCamConnection != null)
                                      {
                                          this.Remove(e.WebCamConnection);
                                      }
                                  });
                              }));

            // Streams for which the event's IsMatch predicate returns true are removed without
            // staggered delays.
            disposables.Add(MessageBus.Current
                              .Listen<RemoveVideoStreamEvent>()
                              .ObserveOn(RxApp.MainThreadScheduler)
                              .Subscribe(ProcessRemoveVideoStreamEvent));

            // Leaving the workspace forgets the two static instances recorded by speech layouts,
            // so CenterMedia won't re-run layouts until both are recorded again.
            disposables.Add(MessageBus.Current
                              .Listen<LeavingWorkspaceEvent>()
                              .ObserveOn(RxApp.MainThreadScheduler)
                              .Subscribe((e) =>
                              {
                                  scatterView_mediaItems = null;
                                  scatterView_cameras = null;
                              }));
        }

        /// <summary>
        /// Adds the loaded-only subscriptions; each Loaded after an Unloaded adds them again to the
        /// cleared collection.
        /// </summary>
        private void ScatterView_Loaded(object sender, RoutedEventArgs e)
        {
            // Watches the current app ID: one ID releases the opacity animator and sets opacity to
            // 0 until something, such as the speech-align handler, animates it back to 1; while
            // the background camera is showing, two other IDs show or hide that camera's item.
            scatterLoadedDisp.Add(AppInfo.Instance
          .WhenAnyValue(x => x.CurrentApp)
          .ObserveOn(RxApp.MainThreadScheduler)
          .Subscribe((x) =>
          {
              var bgCameraVM = Locator.Current.GetService<PitchCameraBackgroundViewModel>();

              if (x == AppID.Iolens)
              {
                  UIAnimationHelper.ReleaseOpacityAnimator(this);
                  this.Opacity = 0;
              }
              else if (bgCameraVM.STAGE_BgCamShowing)
              {
                  if (x == AppID.Reactiv360)
                  {
                      this.SetBgCamVisibility(Visibility.Visible, ref bgCameraVM);
                  }
                  else if (x == AppID.Reactiv)
                  {
                      this.SetBgCamVisibility(Visibility.Hidden, ref bgCameraVM);
                  }
              }
          }));

            // Without the canvas none of the following subscriptions can work, so only the app
            // watcher above is added.
            if (MainCanvas is null)
            {
                return;
            }

            // Only the webcam view reacts to the background-camera toggle.
            if (IsWebcamScatterView)
            {
                this.scatterLoadedDisp.Add(MessageBus.Current
                    .Listen<STAGECameraBgToggleEvent>()
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(async x =>
                    {
                        // Nothing to toggle on a missing or empty canvas.
                        if (MainCanvas is null || (!IsWebcamScatterView && !IsStage) || MainCanvas.Children.Count == 0)
                        {
                            return;
                        }

                        var bgCameraVM = Locator.Current.GetService<PitchCameraBackgroundViewModel>();

                        // When the camera is being turned on, the start command's result gates
                        // everything: a false result leaves visibility and AlignType unchanged.
                        if (x.ShowingBGCam && !await bgCameraVM.StartCommand.Execute(x.WebCamViewModel))
                            return;

                        // Records the mode the background camera implies: blackboard while it is
                        // shown, dual-left once it is turned off.
                        bgCameraVM.AlignType = x.ShowingBGCam ? SpeechAlignType.STAGEBlackboardMode : SpeechAlignType.SpeechDualLeft;

                        // ToList snapshots the children before visibility changes. The camera
                        // whose moniker matches the background camera's (case-insensitive) is
                        // hidden with focus on the stage background while shown, or made visible
                        // and focused when turned off; every other item is made visible.
                        foreach (ScatterViewItem item in MainCanvas.Children.Cast<ScatterViewItem>().ToList())
                        {
                            if (item.MIVM is WebcamConnectionViewModel cvm)
                            {
                                if (string.Equals(cvm.CamMoniker, bgCameraVM.WebcamConnection?.CamMoniker, StringComparison.OrdinalIgnoreCase))
                                {
                                    if (x.ShowingBGCam)
                                    {
                                        var sc = Locator.Current.GetService<IShellContentView>();
                                        item.Visibility = Visibility.Hidden;
                                        sc.StageView?.BackgroundView.Focus();
                                    }
                                    else
                                    {
                                        item.Visibility = Visibility.Visible;
                                        item.Focus();
                                    }
                                }
                                else
                                {
                                    item.Visibility = Visibility.Visible;
                                    continue;
                                }
                            }
                            else
                            {
                                item.Visibility = Visibility.Visible;
                                continue;
                            }
                        }
                    }));
            }


            scatterLoadedDisp.Add(MessageBus.Current
                             .Listen<AllScatterItemsLoadedEvent>()
                             .Subscribe((x) =>
                             {
                                 var items = MainCanvas.DataContext;
                                 if (items is not null && x is not null)
                                 {
                                     // The event applies when it names this canvas's data context,
                                     // or when it comes from a StageViewModel and this canvas is
                                     // bound to the shell content view model.
                                     if ((x.ViewModel is StageViewModel && items is IShellContentViewModel) || items == x.ViewModel)
                                     {
                                         ICollection<MediaItemViewModel>? itemsList = null;
                                         // Type patterns are tested in order, so StageViewModel
                                         // and ScribbleSheetViewModel are matched before the
                                         // interface case and use their own Items.
                                         switch (items)
                                         {
                                             case StageViewModel s:
                                                 itemsList = s.Items;
                                                 break;

                                             case ScribbleSheetViewModel s:
                                                 itemsList = s.Items;
                                                 break;

                                             case IShellContentViewModel s:
                                                 itemsList = s.Items;
                                                 break;
                                         }

                                         // Example: items with ZIndex 3, 7 and 5 set
                                         // CurrentMaximumZIndex to 7; if every ZIndex is 0 or
                                         // less, the current value is kept.
                                         if (itemsList is not null && itemsList.Count > 0)
                                         {
                                             var maxZindex = itemsList.Max(h => h.ZIndex);
                                             if (maxZindex > 0)
                                             {
                                                 this.CurrentMaximumZIndex = maxZindex;
                                             }
                                         }
                                     }
                                 }
                             }));

            // On save, copies each item's Canvas z-index back into its view model, skipping the
            // library item, so the saved ZIndex matches the stacking on screen.
            scatterLoadedDisp.Add(MessageBus.Current
                    .Listen<SaveEvent>()
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe((x) =>
                    {
                        foreach (ScatterViewItem s in MainCanvas.Children)
                        {
                            if (s.DataContext.GetType() != typeof(LibraryViewModel))
                            {
                                (s.DataContext as MediaItemViewModel).ZIndex = Canvas.GetZIndex(s);
                            }
                        }
                    }));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The control's Name decides its role; with neither name, most layout and removal
            // methods return early.
            IsWebcamScatterView = Name == WebCamScatterViewName;
            IsStage = Name == "PART_ScatterView";

            // The 'as' casts leave the fields null when a part is missing, which is what the
            // MainCanvas null checks elsewhere guard against.
            this.MainCanvas = Template.FindName("PART_MainCanvas", this) as Canvas;
            this.rectangle = Template.FindName("PART_Rectangle", this) as Rectangle;
            // Finds the library host by walking up to the shell's root grid and searching down
            // from it.
            var shell = Util.GetVisualAncestor<Grid>(this, "ShellLayoutRoot");
            this.LibraryView = shell.FindChild("Part_Library") as ViewModelViewHost;

            // Handles Remove All from the library on the UI thread; the webcam view ignores the
            // command.
            this.disposables.Add(MessageBus.Current
                            .Listen<LibraryButtonEvent>()
                                .ObserveOn(RxApp.MainThreadScheduler)
                                .Subscribe(async (x) =>
                                {
                                    await UIThreadHelper.RunAsync(async () =>
                                    {
                                        if (x.Command == LibraryCommands.RemoveAll)
                                        {
                                            if (!IsWebcamScatterView)
                                            {
                                                // Looks for any inked item other than a sticky note;
                                                // one is enough to need confirmation, so the loop
                                                // breaks at the first.
                                                bool inkedContentPresent = false;
                                                foreach (var i in this.Items)
                                                {
                                                    if (i is MediaItemViewModel mivm)
                                                    {
                                                        if (!(mivm is StickyNoteViewModel))
                                                        {
                                                            if (mivm.IsInked)
                                                            {
                                                                inkedContentPresent = true;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }

                                                if (inkedContentPresent)
                                                {
                                                    // The confirmation opens above the Remove All button
                                                    // when it can be found, otherwise centred; only OK
                                                    // clears the view, with staggered delays.
                                                    var pt = this.LibraryView?.FindChild("RemoveAllButton") as Button;
                                                    if (await new PopupMessageBox()
                                                    {
                                                        Title = LocalizationProviderHelper.GetLocalizedValue<string>("DiscardInk"),
                                                        UseButtonIcons = true,
                                                        MessageBoxButtons = StandardMessageBoxButton.OKCancel,
                                                        PlacementTarget = pt,
                                                        Placement = pt != null ? PlacementMode.Top : PlacementMode.Center
                                                    }.ShowAsync() == StandardMessageBoxResult.OK)
                                                    {
                                                        this.RemoveAll(skipDelays: false);
                                                    }
                                                }
                                                else
                                                {
                                                    this.RemoveAll(skipDelays: false);
                                                }
                                            }
                                        }

                                    });
                                }));
        }
#nullable disable


        #endregion

        /// <summary>
        /// Wraps each item that isn't already a container in a ScatterViewItem bound to this view.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ScatterViewItem(this);
        }

        /// <summary>
        /// Items that already are ScatterViewItem instances are used directly, without another
        /// wrapper.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is ScatterViewItem);
        }

        protected override int VisualChildrenCount
        {
            get
            {
                return base.VisualChildrenCount;
            }
        }

        /// <summary>
        /// Returns the union of the canvas descendants' bounds and caches it in CurrentBounds; with
        /// no children CurrentBounds becomes an empty rect at the origin, and with no canvas an
        /// empty rect is returned while CurrentBounds is left unchanged.
        /// </summary>
        public Rect UpdateBounds()
        {
            var newBounds = new Rect(0, 0, 0, 0);
            if (MainCanvas == null)
            {
                return newBounds;
            }
            if (MainCanvas.Children.Count > 0)
            {
                this.CurrentBounds = VisualTreeHelper.GetDescendantBounds(MainCanvas);
            }
            else
            {
                this.CurrentBounds = newBounds;
            }
            return this.CurrentBounds;
        }

        /// <summary>
        /// Hides the rectangle only when it is shown; repeated calls do nothing.
        /// </summary>
        public void SetCollapsed()
        {
            if (!this.IsRectangleEnabled)
            {
                return;
            }
            this.IsRectangleEnabled = false;
            rectangle.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the rectangle with the aspect ratio of size, fitted inside PanelSize and centred;
        /// while it is already visible further calls are ignored, so a new size takes effect only
        /// after SetCollapsed.
        /// </summary>
        public void SetVisible(Size size)
        {
            if (this.IsRectangleEnabled)
            {
                return;
            }
            this.IsRectangleEnabled = true;
            // The scale picks the axis that limits the fit. Example: PanelSize 1600x900 (ratio
            // 1.78) and size 800x800 (ratio 1): 1.78 > 1, so scale = 800/900 ≈ 0.889, the
            // rectangle becomes 900x900, and it is translated by (350, 0).
            var scale = PanelSize.Width / PanelSize.Height > size.Width / size.Height ? size.Height / PanelSize.Height : size.Width / PanelSize.Width;
            rectangle.Width = size.Width / scale;
            rectangle.Height = size.Height / scale;
            var m = Matrix.Identity;
            m.Translate((PanelSize.Width - rectangle.Width) / 2, (PanelSize.Height - rectangle.Height) / 2);
            rectangle.RenderTransform = new MatrixTransform(m);
            rectangle.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Removes the first item whose DataContext is the given view model by reference, with a
        /// 250 ms delay; nothing happens when no item matches.
        /// </summary>
        public void Remove(MediaItemViewModel mvm)
        {
            if (MainCanvas == null)
            {
                return;
            }
            foreach (ScatterViewItem item in MainCanvas.Children)
            {
                MediaItemViewModel i = item.DataContext as MediaItemViewModel;
                if (mvm == i)
                {
                    item.Remove(250);
                    // Only the first match is removed.
                    break;
                }
            }
        }

        /// <summary>
        /// Matching items are collected first and removed afterwards, so the children collection
        /// isn't walked while removals start. The predicate receives null for an item whose
        /// DataContext isn't a MediaItemViewModel.
        /// </summary>
        public void RemoveAll(Func<MediaItemViewModel, bool> predicate, bool skipDelays = false)
        {
            if (MainCanvas == null)
            {
                return;
            }

            var items = new List<ScatterViewItem>();
            foreach (ScatterViewItem item in MainCanvas.Children)
            {
                MediaItemViewModel i = item.DataContext as MediaItemViewModel;
                if (predicate.Invoke(i))
                {
                    items.Add(item);
                }
            }
            // Staggered delays: with skipDelays false, three matches get 250, 350 and 450 ms; with
            // skipDelays true all use 0.
            int removeDelay = skipDelays ? 0 : 250;
            foreach (ScatterViewItem item in items)
            {
                item.Remove(removeDelay);
                if (!skipDelays)
                {
                    removeDelay += 100;
                }
            }
            items.Clear();
        }

        public async void RemoveAllExceptFocused(ScatterViewItem focusedItem, bool skipDelays = false)
        {

        }

        /// <summary>
        /// Saves each distinct sticky note once, then removes every non-library item from the
        /// canvas. Being async void, callers can't await it, and removals start only after all
        /// saves have finished.
        /// </summary>
        public async void RemoveAll(bool skipDelays = false)
        {
            // Only the stage and webcam views clear themselves this way.
            if (!IsStage && !IsWebcamScatterView)
            {
                return;
            }

            if (MainCanvas is null)
            {
                return;
            }

            int count = 0;

            var savedStickyNotes = new List<string>();


            // save sticky notes all lingering sticky notes
            var itemsList = MainCanvas.DataContext switch
            {
                StageViewModel s => s.Items,
                ScribbleSheetViewModel s => s.Items,
                IShellContentViewModel s => s.Items,
                _ => null,
            };
            // The item list comes from the canvas DataContext; an unknown context type yields null
            // and ends the call with nothing saved or removed.
            if (itemsList is null)
            {
                return;
            }
            // Sticky notes are taken from the view model's item list rather than from the canvas
            // children.
            var stickyNotes = itemsList.ToList().FindAll(x => x is StickyNoteViewModel).ToList();

            foreach (var item in stickyNotes)
            {
                if (item is StickyNoteViewModel snvm)
                {
                    // Notes sharing an AbsolutePath are saved once; a failed save is logged and
                    // the loop goes on with the next note.
                    if (!savedStickyNotes.Contains(snvm.AbsolutePath))
                    {
                        savedStickyNotes.Add(snvm.AbsolutePath);
                        try
                        {
                            await StickyNoteViewModel.SaveSafely(snvm);
                        }
                        catch (Exception ex)
                        {
                            LogHost.Default.Error(ex, ex.Message, "RemoveAll");
                        }
                    }
                }
            }

            // Clear items from stage and minimise relaunch times
            foreach (ScatterViewItem item in MainCanvas.Children)
            {
                // The library item stays. Example: with skipDelays false the first three removed
                // items wait 100, 200 and 300 ms; a skipped library item doesn't advance count.
                if (item.DataContext.GetType() != typeof(LibraryViewModel))
                {
                    if (!skipDelays)
                    {
                        item.Remove(count * 100 + 100);
                        count++;
                    }
                    else
                    {
                        item.Remove(0);
                    }
                }
            }
        }

        /// <summary>
        /// Removes every non-library child at once with no delay, whatever the view's role or the
        /// item's type.
        /// </summary>
        public void RemoveAllConfCams()
        {
            if (MainCanvas is null)
            {
                return;
            }
            foreach (ScatterViewItem item in MainCanvas.Children)
            {
                if (item.DataContext.GetType() != typeof(LibraryViewModel))
                {
                    item.Remove(0);
                }
            }
        }

        /// <summary>
        /// Entering full screen hides items whose annotation view model isn't full-screen enabled
        /// and that aren't in a scribble sheet; such items that are being cast are moved below the
        /// view instead. Leaving full screen restores the saved top of cast items and makes every
        /// other item visible. The webcam view is never changed.
        /// </summary>
        public void ToggleVisAllExcept(bool FullScreen)
        {
            if (IsWebcamScatterView)
            {
                return;
            }

            if (MainCanvas is null)
            {
                return;
            }

            if (FullScreen) // Going into fullscreen mode whether this user entered fullscreeen mode or another
            {
                foreach (var i in MainCanvas.Children)
                {
                    if (i is ScatterViewItem scatterItem && i is FrameworkElement item)
                    {
                        if (item.DataContext is MediaItemViewModel media)
                        {
                            if (media.AnnotationViewModel != null)
                            {
                                // if it is not being cast
                                if (scatterItem.ScribbleSheet == null)
                                {
                                    if (!media.AnnotationViewModel.FullScreenEnabled)
                                    {
                                        // is data member not fullscreen enabled
                                        if (scatterItem.IsBeingCast)
                                        {
                                            // Calculate the final values for when (if) I exit the fullscreen mode
                                            if (!(scatterItem.MIVM is WebcamConnectionViewModel))
                                            {
                                                // Only non-webcam cast items reach here; the current
                                                // top is stored so the restore branch can put the
                                                // item back, then the item is placed at
                                                // ActualHeight, below the visible area.
                                                scatterItem.CastedItemFullScreenReturnValue = Canvas.GetTop(scatterItem);

                                                // adjust the scene behind to the fullscreen
                                                Canvas.SetTop(scatterItem, ActualHeight);
                                            }

                                        }
                                        else
                                        {
                                            scatterItem.Visibility = Visibility.Hidden;
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
            else // Restoring the scatter item mode back from fullscreen
            {
                foreach (var i in MainCanvas.Children)
                {
                    if (i is ScatterViewItem scatterItem)
                    {
                        if (scatterItem.IsBeingCast)
                        {
                            // Restores the top saved on entry and zeroes the stored value.
                            Canvas.SetTop(scatterItem, scatterItem.CastedItemFullScreenReturnValue);
                            scatterItem.CastedItemFullScreenReturnValue = 0;
                        }
                        else
                        {
                            scatterItem.Visibility = Visibility.Visible;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Items sorted by view-model ZIndex, highest first; a missing or empty canvas gives an
        /// empty ordered sequence so callers can still chain ThenBy. The ToList snapshot keeps
        /// later canvas changes out of the result.
        /// </summary>
        public IOrderedEnumerable<ScatterViewItem> CurrentItemsListOrdered()
        {
            return MainCanvas is null || MainCanvas.Children.Count == 0
                ? Enumerable.Empty<ScatterViewItem>().OrderBy(x => 1)
                : MainCanvas.Children.Cast<ScatterViewItem>().ToList().OrderByDescending(x => x.MIVM.ZIndex);
        }

        /// <summary>
        /// Snapshot of the canvas children as a new list; a missing or empty canvas yields a new
        /// empty list rather than null.
        /// </summary>
        public IList<ScatterViewItem> CurrentItemsList()
        {
            return MainCanvas is null || MainCanvas.Children.Count == 0
                ? new List<ScatterViewItem>()
                : MainCanvas.Children.Cast<ScatterViewItem>().ToList();
        }

        /// <summary>
        /// Item with the highest view-model ZIndex, ignoring items without a view model; null when
        /// the canvas is missing or empty. On ties MaxBy returns the first in child order.
        /// </summary>
        public ScatterViewItem GetTopmostItem()
        {
            if (MainCanvas == null)
            {
                return null;
            }

            var children = MainCanvas.Children;
            if (children.Count == 0)
            {
                return null;
            }
            return LL.MaxBy(children.OfType<ScatterViewItem>().Where(x => x.MIVM != null), x => x.MIVM.ZIndex);

        }

        /// <summary>
        /// Like GetTopmostItem but limited to items under the mouse; null when no item is.
        /// </summary>
        public ScatterViewItem TopmostMouseOverItem()
        {
            if (MainCanvas == null)
            {
                return null;
            }

            var children = MainCanvas.Children;
            if (children.Count == 0)
            {
                return null;
            }
            return LL.MaxBy(children.OfType<ScatterViewItem>().Where(x => x.MIVM != null && x.IsMouseOver), x => x.MIVM.ZIndex);
        }

        double GetDistance(Point p1, Point p2)
        {
            return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));
        }

        /// <summary>
        /// Arranges stage items in a uniform grid: it tries every row count, keeps the layout that
        /// allows the tallest cells, and animates each item into its cell in reading order.
        /// </summary>
        public void GridStack()
        {
            if (MainCanvas == null || MainCanvas.Children.Count == 0)
            {
                return;
            }
            if (!this.IsStage)
            {
                return;
            }

            // PanelSize must be fresh, because it takes the library area out of the height.
            this.SetPanelSize();

            double overAllItemWidth = this.ActualWidth;
            // Items with zero area, such as those whose original size isn't known yet, take no
            // part in the layout.
            var viewportLayouts = MainCanvas.Children.Cast<ScatterViewItem>().ToList().Where(x => x.OriginalSize.Width * x.OriginalSize.Height > 0);
            var layouts = new List<ViewPortLayout>();
            int validCount = 0;
            double averageAspect = 0;
            foreach (FrameworkElement item in viewportLayouts)
            {
                ScatterViewItem z = item as ScatterViewItem;
                if (z.OriginalSize.Width * z.OriginalSize.Height > 0)
                {
                    // A rotated phone mirror counts with its inverted aspect ratio.
                    if (item.DataContext is ScreenMirrorConnectionViewModel mirrorVM)
                    {
                        if(mirrorVM.PhoneRotation == 0)
                            averageAspect += z.OriginalSize.Width / z.OriginalSize.Height;
                        else
                            averageAspect += z.OriginalSize.Height / z.OriginalSize.Width;
                    }
                    else
                    {
                        averageAspect += z.OriginalSize.Width / z.OriginalSize.Height;
                    }
                    validCount++;
                }
            }

            if (validCount == 0)
            {
                return;
            }
            // Example: items of 16:9 and 4:3 give an average aspect of (1.778 + 1.333) / 2 ≈
            // 1.556.
            averageAspect /= validCount;
            // For each row count from validCount down to 1, columns is the ceiling of items per
            // row, and the stored value is the cell height allowed by both the panel height and
            // the width at the average aspect. Example: 3 items, width 1600, panel height 900,
            // aspect 1.556: 3 rows give 300, 2 rows (2 columns) give min(450, 514) = 450, 1 row
            // gives 343, so 2 rows win.
            for (var rows = validCount; rows > 0; rows--)
            {
                var columns = (int)Math.Ceiling(validCount / (double)rows);
                double aspectRatio = Math.Min(PanelSize.Height / rows, overAllItemWidth / (columns * averageAspect));
                layouts.Add(new ViewPortLayout(rows, columns, aspectRatio));
            }
            var bestFitIndex = 0;
            double bestArea = 0;
            double itemWidth = 0;
            double itemHeight = 0;

            if (layouts == null || layouts.Count == 0)
            {
                return;
            }

            // The >= keeps the later layout on ties, which is the one with fewer rows.
            for (var i = 0; i < layouts.Count; i++)
            {
                if (layouts[i].AspectRatio >= bestArea)
                {
                    bestFitIndex = i;
                    bestArea = layouts[bestFitIndex].AspectRatio;
                }
            }

            // Calculate the WIDTH and HEIGHT of the children while in 'horizontral' grid mode
            itemWidth = overAllItemWidth / layouts[bestFitIndex].Columns;
            // Cells split the full width and panel height; in the example above each cell is
            // 800x450.
            itemHeight = PanelSize.Height / layouts[bestFitIndex].Rows;

            validCount = 0;
            int numColumns = layouts[bestFitIndex].Columns;
            // Orders items top to bottom by their current transform offset, then left to right,
            // chunks them into rows of numColumns, sorts each row by x, and flattens, so cells are
            // filled in roughly the items' current visual order.
            foreach (FrameworkElement item in MainCanvas.Children.Cast<ScatterViewItem>().ToList().OrderBy(x => x.RenderTransform.Value.OffsetY).ThenBy(item => item.RenderTransform.Value.OffsetX).ToList().Select((item, index) => new { item, index }).GroupBy(x => x.index / numColumns).OrderBy(x => x.Key).Select(group => group.Select(x => x.item).OrderBy(item => item.RenderTransform.Value.OffsetX)).ToList().SelectMany(x => x).ToList())
            {
                ScatterViewItem z = item as ScatterViewItem;
                if (z.OriginalSize.Width * z.OriginalSize.Height > 0)
                {
                    // Items 20000 or more in either original dimension are skipped and don't take
                    // a cell.
                    if (z.OriginalSize.Width < 20000 && z.OriginalSize.Height < 20000)
                    {
                        // These start as the margin around the whole grid, which is 0 because the
                        // cells exactly fill the width and panel height, and then gain the
                        // centring of the item inside its cell.
                        var hoffset = (overAllItemWidth - itemWidth * layouts[bestFitIndex].Columns) / 2;
                        var voffset = (PanelSize.Height - itemHeight * layouts[bestFitIndex].Rows) / 2;

                        double scale1 = 0;
                        // Screen mirrors are fitted by their rendered size, other items by
                        // OriginalSize. scale1 is how many times the item exceeds its cell along
                        // the limiting axis, and 0.98/scale1 leaves a 2% margin. Example:
                        // 1920x1080 in an 800x450 cell: ratios are equal, so scale1 = 1920/800 =
                        // 2.4 and the item is scaled by about 0.408.
                        if (item.DataContext is ScreenMirrorConnectionViewModel)
                        {
                            scale1 =
                            itemWidth / itemHeight > z.ActualWidth / z.ActualHeight ? z.ActualHeight / itemHeight : z.ActualWidth / itemWidth;

                            hoffset += (itemWidth - z.ActualWidth * 0.98 / scale1) / 2;
                            voffset += (itemHeight - z.ActualHeight * 0.98 / scale1) / 2;
                        }
                        else
                        {
                            scale1 =
                            itemWidth / itemHeight > z.OriginalSize.Width / z.OriginalSize.Height ? z.OriginalSize.Height / itemHeight : z.OriginalSize.Width / itemWidth;

                            hoffset += (itemWidth - z.OriginalSize.Width * 0.98 / scale1) / 2;
                            voffset += (itemHeight - z.OriginalSize.Height * 0.98 / scale1) / 2;
                        }
                        // Get the LEFT and TOP positions for this child inside the HORIZONTAL layout grid
                        var left = (validCount % layouts[bestFitIndex].Columns) * itemWidth + hoffset;
                        // The cell comes from the running index: column = index mod columns, row =
                        // index div columns; index 3 with 2 columns lands in row 1, column 1.
                        var top = (Math.Floor((double)validCount / layouts[bestFitIndex].Columns) * itemHeight) + voffset;

                        // The target translation is relative to the item's Canvas.Left and
                        // Canvas.Top, because the render transform applies on top of that canvas
                        // position.
                        var toMatrix = Matrix.Identity;
                        toMatrix.Scale(0.98 / scale1, 0.98 / scale1);
                        toMatrix.Translate(left - Canvas.GetLeft(z),
                                            top - Canvas.GetTop(z));
                        var fromMatrix = ((MatrixTransform)z.RenderTransform).Matrix;
                        // Scale and rotation properties are set to the target before a 500 ms
                        // animation from the current matrix; rotation is cleared.
                        z.ScaleX = 0.98 / scale1;
                        z.ScaleY = 0.98 / scale1;
                        z.Rotation = 0;
                        z.Animate(fromMatrix, toMatrix, null,
                                    500, null, false);
                        z.UpdateScaleMatrix();
                        validCount++;
                    }
                }
            }
        }
        /// <summary>
        /// Lays out items side by side for speech modes. Each call handles one view: the webcam
        /// view places only webcam items and the stage view places the others, each scaled to its
        /// share of the speech window. Positions use static state shared with the other instance,
        /// and the closing CenterMedia call re-runs both views once with a centring offset.
        /// </summary>
        public void SpeechGridAlign(SpeechAlignType align, bool skipanimation = false, bool alreadyCeentered = false)
        {
            if (MainCanvas is null || MainCanvas.Children.Count == 0)
            {
                return;
            }

            if (!this.IsStage && !this.IsWebcamScatterView)
            {
                return;
            }

            this.SetPanelSize();

            var viewportLayouts = MainCanvas.Children.Cast<ScatterViewItem>().ToList();

            // set the scale: this is for the webcam. Ignored for media items
            calculateWebcamScreenPercentage();
            // The media share is derived from the webcam share just computed, so these two calls
            // must stay in this order.
            calculateMediaItemScreenPercentage(align);

            // reposition all videos on screen
            foreach (ScatterViewItem scatterViewItem in viewportLayouts)
            {
                Matrix fromMatrix = ((MatrixTransform)scatterViewItem.RenderTransform).Matrix;
                Matrix toMatrix = Matrix.Identity;


                // Recomputed for every item from the current canvas size and settings.
                calculateSpeechWindow();

                // for each item
                if (scatterViewItem.DataContext is MediaItemViewModel moi)
                {
                    // reposition and scale for webcams
                    if (IsWebcamScatterView)
                    {
                        // Determine reduction required to fit supplied space (speechWindowWidth)

                        var cameraScatterItem = moi as WebcamConnectionViewModel;
                        // A non-webcam item in the webcam view ends the whole call, so the
                        // remaining items and the CenterMedia pass are not processed.
                        if (cameraScatterItem == null)
                        {
                            return;
                        }

                        var bgCameraVM = Locator.Current.GetService<PitchCameraBackgroundViewModel>();

                        scatterViewItem.Visibility = Visibility.Visible;

                        // Alignment values from 0 through SpeechSingleRight get a position; any
                        // other value only records the alignment and hides the camera. The range
                        // test depends on the enum's numeric order.
                        if ((int)align >= 0 && (int)align <= (int)SpeechAlignType.SpeechSingleRight)
                        {
                            var offset = 0d;
                            switch (align)
                            {
                                // Blackboard mode records the alignment and hides this item; no
                                // transform is applied.
                                case SpeechAlignType.STAGEBlackboardMode:
                                    bgCameraVM.AlignType = align;
                                    scatterViewItem.Visibility = Visibility.Hidden;
                                    continue;
                                // In library mode the camera is hidden but still receives a
                                // transform.
                                case SpeechAlignType.SpeechLibrary:
                                    offset = 0;
                                    ScatterView.webCamScreenSpacePercentage = ScatterView.webCamScreenSpacePercentage * 1;
                                    scatterViewItem.Visibility = Visibility.Hidden;
                                    break;

                                case SpeechAlignType.SpeechDualLeft:
                                    offset = 0;
                                    ScatterView.webCamScreenSpacePercentage = ScatterView.webCamScreenSpacePercentage * 1;
                                    break;

                                case SpeechAlignType.SpeechDualRight:
                                    offset = 25;
                                    ScatterView.webCamScreenSpacePercentage = ScatterView.webCamScreenSpacePercentage * 1;
                                    break;

                                // The single modes cut the share set by
                                // calculateWebcamScreenPercentage by 5%, so 0.38 becomes 0.361;
                                // the 25 and 40 offsets here and in the dual-right case shift the
                                // camera right.
                                case SpeechAlignType.SpeechSingleLeft:
                                    offset = 25;
                                    ScatterView.webCamScreenSpacePercentage = ScatterView.webCamScreenSpacePercentage * 0.95;
                                    break;

                                case SpeechAlignType.SpeechSingleRight:
                                    offset = 40;
                                    ScatterView.webCamScreenSpacePercentage = ScatterView.webCamScreenSpacePercentage * 0.95;
                                    break;
                            }

                            // Scale comes first because both position helpers use it; the
                            // horizontal helper also records this view and the camera's scaled
                            // width for CenterMedia.
                            var scale = this.GetSpeechWebcamScale(cameraScatterItem);
                            var h_pos = this.GetSpeechWebcamHorizontalPosition(align, cameraScatterItem, scale);
                            var v_pos = this.GetSpeechWebcamVerticalPosition(align, cameraScatterItem, scale);

                            bgCameraVM.AlignType = align;
                            toMatrix.Scale(scale, scale);
                            toMatrix.Translate(h_pos + offset, v_pos);
                        }
                        else
                        {
                            bgCameraVM.AlignType = align;
                            scatterViewItem.Visibility = Visibility.Hidden;
                            continue;
                        }
                    }
                    else
                    {
                        // if anyhing that isn't a webcam is on screen then hide webpages

                        if (viewportLayouts.Count > 1)
                        {
                            // With more than one item on the canvas, web pages are only shown or
                            // hidden here and keep their current transform; a lone web page is
                            // laid out like other media.
                            if (moi is WebViewModel)
                            {
                                if (align == SpeechAlignType.STAGEBlackboardMode)
                                {
                                    scatterViewItem.Visibility = Visibility.Hidden;
                                    continue;
                                }
                                else
                                {
                                    scatterViewItem.Visibility = Visibility.Visible;
                                    continue;
                                }
                            }
                        }

                        // Orientation comes from the rendered size; a landscape item in the dual
                        // modes and single-left gets a 5% smaller media share.
                        bool isPortrait = scatterViewItem.ActualWidth < scatterViewItem.ActualHeight;

                        double hOffset = 0;
                        // vOffset is a margin that GetSpeechMediaScale takes off the window
                        // height, not a translation.
                        double vOffset = 100;

                        scatterViewItem.Visibility = Visibility.Visible;
                        // Forces a layout pass so the ActualWidth and ActualHeight read by the
                        // scale and position helpers reflect the now-visible item.
                        this.UpdateLayout();

                        switch (align)
                        {
                            case SpeechAlignType.SpeechDualLeft:

                                if (isPortrait)
                                {
                                    hOffset = 25;
                                }
                                else
                                {
                                    hOffset = 50;
                                    speechMediaScreenPercentage = speechMediaScreenPercentage * 0.95;
                                }
                                break;

                            case SpeechAlignType.SpeechDualRight:
                                if (isPortrait)
                                {
                                    hOffset = 0;
                                }
                                else
                                {
                                    hOffset = 0;
                                    speechMediaScreenPercentage = speechMediaScreenPercentage * 0.95;
                                }
                                break;

                            case SpeechAlignType.SpeechSingleLeft:

                                if (isPortrait)
                                {
                                    hOffset = 0;
                                }
                                else
                                {
                                    hOffset = 0;
                                    speechMediaScreenPercentage = speechMediaScreenPercentage * 0.95;
                                }

                                break;

                            case SpeechAlignType.SpeechSingleRight:

                                if (isPortrait)
                                {
                                    hOffset = 0;
                                }
                                else
                                {
                                    hOffset = 0;
                                    speechMediaScreenPercentage = speechMediaScreenPercentage * 1;
                                }

                                break;

                            case SpeechAlignType.LeftAligned:

                                hOffset = 50;
                                break;

                            case SpeechAlignType.STAGEBlackboardMode:

                                scatterViewItem.Visibility = Visibility.Hidden;

                                hOffset = 0;
                                // Blackboard mode hides the item and shrinks its share to almost
                                // nothing; the item still receives a transform.
                                speechMediaScreenPercentage = 0.0001;
                                break;

                            case SpeechAlignType.SpeechLibrary:

                                scatterViewItem.Visibility = Visibility.Visible;

                                hOffset = 0;
                                speechMediaScreenPercentage = 1;

                                break;
                        }
                        // Scale first, then positions derived from it; hOffset is added only to
                        // the horizontal position.
                        var scale = this.GetSpeechMediaScale(scatterViewItem, vOffset);
                        var h_pos = this.GetSpeechMediaHorizontalPosition(align, scatterViewItem, scale);
                        var v_pos = ScatterView.GetSpeechMediaVerticalPosition(scatterViewItem, scale);

                        toMatrix.Scale(scale, scale);
                        toMatrix.Translate(h_pos + hOffset, v_pos);
                    }

                    // Apply transform properties - for mediaitem, only at screen scale of 1
                    scatterViewItem.ScaleX = toMatrix.M11;
                    // M11 is the uniform scale because the matrix has no rotation, so it serves
                    // both axes.
                    scatterViewItem.ScaleY = toMatrix.M11;
                    scatterViewItem.Rotation = 0;

                    // The transform is set both before animating and in the completion callback,
                    // so the item ends on toMatrix.
                    scatterViewItem.RenderTransform = new MatrixTransform(toMatrix);

                    //try update viewmodel transform if possible
                    try
                    {
                        // Also writes the matrix into the item's Transform when one exists; any
                        // exception, such as a failed cast, is swallowed and the layout goes on.
                        if (scatterViewItem.Transform is not null)
                        {
                            ((MatrixTransform)scatterViewItem.Transform).Matrix = toMatrix;
                        }
                    }
                    catch { }

                    // Lets counter-scaled child controls adjust to the new scale.
                    scatterViewItem.CounterScalableContainer?.UpdateCounterScaleControls();

                    scatterViewItem.Animate(fromMatrix, toMatrix, null,
                                500, () => { scatterViewItem.RenderTransform = new MatrixTransform(toMatrix); }, false);
                    scatterViewItem.UpdateScaleMatrix();
                }
                else
                {
                    continue;
                }
            }

            // The nested runs started from CenterMedia pass true here, which keeps them from
            // centring again.
            CenterMedia(align, skipanimation, alreadyCeentered);

            // The speech window is the canvas minus a UI-scaled margin, and minus a 40 px banner
            // when the licensing service reports the suite can't run. Example: canvas 1920x1080,
            // UIScaleFactor 1, licensed: 1920 - 50 - 10 = 1860 by 1080 - 40 = 1040.
            void calculateSpeechWindow()
            {
                var settings = Locator.Current.GetService<PlayerSettings>();
                if (settings is null || MainCanvas is null)
                {
                    return;
                }

                var LicensingService = Locator.Current.GetService<LicensingService>();

                var bannerHeight = 0f;

                if (!LicensingService.CanRunSuite)
                {
                    bannerHeight = 40;
                }

                ScatterView.speechWindowSize = new Size(MainCanvas.ActualWidth - 50 * settings.UIScaleFactor - 10,
                                        MainCanvas.ActualHeight - 40 * settings.UIScaleFactor - bannerHeight);
            }

            // Resets the webcam share for the alignment on every call: 0.38 for single modes, 0.25
            // for dual modes, 1 in blackboard, almost 0 in library, 0.35 otherwise.
            void calculateWebcamScreenPercentage()
            {
                if (align == SpeechAlignType.SpeechSingleLeft || align == SpeechAlignType.SpeechSingleRight)
                {
                    ScatterView.webCamScreenSpacePercentage = 0.38;
                }
                else if (align == SpeechAlignType.SpeechDualLeft || align == SpeechAlignType.SpeechDualRight)
                {
                    ScatterView.webCamScreenSpacePercentage = 0.25;
                }
                else if (align == SpeechAlignType.STAGEBlackboardMode)
                {
                    ScatterView.webCamScreenSpacePercentage = 1;
                }
                else if (align == SpeechAlignType.SpeechLibrary)
                {
                    ScatterView.webCamScreenSpacePercentage = 0.0001;
                }
                else
                {
                    ScatterView.webCamScreenSpacePercentage = 0.35;
                }
            }

            // Media share: half for left or right aligned, almost 0 in blackboard, all of it in
            // library mode or when the shell has no items, otherwise what the webcam leaves,
            // floored at 0.01. Example: dual modes give 1 - 0.25 = 0.75. A null Items list falls
            // through to the complement.
            void calculateMediaItemScreenPercentage(SpeechAlignType alignType)
            {
                var shellViewModel = Locator.Current.GetService<IShellContentViewModel>();
                // Without the shell view model the previous media share is kept.
                if (shellViewModel is null)
                {
                    return;
                }

                var items = shellViewModel.Items;
                if (alignType == SpeechAlignType.RightAligned || alignType == SpeechAlignType.LeftAligned)
                {
                    speechMediaScreenPercentage = 0.5;
                    return;
                }
                if (alignType == SpeechAlignType.STAGEBlackboardMode)
                {
                    speechMediaScreenPercentage = 0.0001;
                    return;
                }
                if (alignType == SpeechAlignType.SpeechLibrary)
                {
                    speechMediaScreenPercentage = 1;
                    return;
                }
                if (items?.Count == 0)
                {
                    speechMediaScreenPercentage = 1;
                    return;
                }
                speechMediaScreenPercentage = 1 - webCamScreenSpacePercentage;
                speechMediaScreenPercentage = Math.Max(speechMediaScreenPercentage, 0.01);
            }
        }

        /// <summary>
        /// Once both a media view and a webcam view have recorded themselves during a layout,
        /// splits the unused width of the speech window on each side and re-runs both layouts with
        /// that shift. Example: window 1860, media 1200, camera 465: mediaOffset = (1860 - 1200 -
        /// 465) / 2 = 97.5.
        /// </summary>
        private void CenterMedia(SpeechAlignType align, bool skipanimation, bool alreadyCeentered)
        {
            if (!alreadyCeentered && scatterView_mediaItems != null && scatterView_cameras != null)
            {
                ScatterView.mediaOffset = (ScatterView.speechWindowSize.Width - ScatterView.mediaItemWidth - ScatterView.cameraItemWidth) / 2;

                // Do the update for the final two ScatterView collections to center the media.
                var sv1 = ScatterView.scatterView_mediaItems;
                var sv2 = ScatterView.scatterView_cameras;
                // The statics are cleared before the nested calls, and those calls pass true for
                // the already-centred flag so they skip CenterMedia; mediaOffset goes back to 0
                // afterwards.
                ScatterView.scatterView_mediaItems = null;
                ScatterView.scatterView_cameras = null;
                sv1.SpeechGridAlign(align, skipanimation, true);
                sv2.SpeechGridAlign(align, skipanimation, true);
                ScatterView.mediaOffset = 0;
            }
        }

        /// <summary>
        /// Written during speech layouts: the scaled widths of the media and camera items and the
        /// views that placed them; CenterMedia runs only while both views are set.
        /// </summary>
        private static double mediaItemWidth = 0;
        private static ScatterView scatterView_mediaItems = null;
        private static double cameraItemWidth = 0;
        private static ScatterView scatterView_cameras = null;
        private const int homeButtonWidth = 50;
        private const int SpeechLibraryHeight = 40;

        /// <summary>
        /// Scale that makes the camera's mask width equal its share of the speech window width,
        /// never below 0.05. Example: window 1860, share 0.25, mask width 1280: 465 / 1280 ≈ 0.363.
        /// </summary>
        private double GetSpeechWebcamScale(WebcamConnectionViewModel cameraScatterItem)
        {
            var mediaSize = cameraScatterItem.OriginalSize;
            mediaSize = cameraScatterItem.GetMaskSize();

            return Math.Max(ScatterView.speechWindowSize.Width * ScatterView.webCamScreenSpacePercentage / mediaSize.Width, 0.05f);
        }

        /// <summary>
        /// Positions the visible mask rather than the full frame: shifting left by half the cropped
        /// width times the scale puts the mask's left edge at mediaOffset. Example: frame 1920,
        /// mask 1280, scale 0.363 gives -116.2 plus mediaOffset. Right-side modes then add the
        /// media width recorded by the media view.
        /// </summary>
        private double GetSpeechWebcamHorizontalPosition(SpeechAlignType alignment, WebcamConnectionViewModel cameraScatterItem, double targetScale = 1)
        {
            var mediaSize = cameraScatterItem.GetMaskSize();

            ScatterView.cameraItemWidth = mediaSize.Width * targetScale;
            ScatterView.scatterView_cameras = this;

            var horizontalPosition = -(((cameraScatterItem.OriginalSize.Width - mediaSize.Width) / 2) * targetScale) + ScatterView.mediaOffset;

            if (alignment == SpeechAlignType.SpeechDualLeft || alignment == SpeechAlignType.SpeechSingleLeft)
            {
                horizontalPosition += 0;
            }
            else if (alignment == SpeechAlignType.SpeechDualRight || alignment == SpeechAlignType.SpeechSingleRight)
            {
                horizontalPosition += ScatterView.mediaItemWidth;
            }

            return horizontalPosition;
        }

        /// <summary>
        /// Single modes centre the camera vertically in the speech window using the full frame
        /// height; dual modes pin it to the top, and any other mode also returns 0.
        /// </summary>
        private double GetSpeechWebcamVerticalPosition(SpeechAlignType alignment, WebcamConnectionViewModel cameraScatterItem, double targetScale = 1)
        {
            var verticalPosition = 0d;

            if (alignment == SpeechAlignType.SpeechSingleLeft || alignment == SpeechAlignType.SpeechSingleRight)
            {
                verticalPosition = (ScatterView.speechWindowSize.Height - cameraScatterItem.OriginalSize.Height * targetScale) * 0.5;
            }
            else if (alignment == SpeechAlignType.SpeechDualLeft || alignment == SpeechAlignType.SpeechDualRight)
            {
                verticalPosition = 0;
            }
            return verticalPosition;
        }

        /// <summary>
        /// Scales the item so its rendered width fills the media share of the window width, then
        /// shrinks it if its height would exceed the window height minus vertOffset, with a 0.05
        /// floor on that path. Example: window 1860x1040, share 0.75, item 1600x900: 1395 / 1600 =
        /// 0.872, and 900 × 0.872 = 785 fits under 940.
        /// </summary>
        private double GetSpeechMediaScale(ScatterViewItem mediaScatterItem, double vertOffset = 0)
        {
            double scale = 1;

            var margin = vertOffset;

            var topBottomOffset = 0f;

            var bgViewportHeight = ScatterView.speechWindowSize.Height - margin;

            scale = ScatterView.speechWindowSize.Width * ScatterView.speechMediaScreenPercentage / (mediaScatterItem.ActualWidth + topBottomOffset);

            if (mediaScatterItem.ActualHeight * scale > bgViewportHeight)
            {
                scale = bgViewportHeight / mediaScatterItem.ActualHeight;
                scale = Math.Max(scale, 0.05);
            }

            return scale;
        }

        /// <summary>
        /// Above a 0.9 share the item is centred, landscape across the speech window and portrait
        /// across the canvas, and nothing is recorded, so no centring pass follows. Otherwise it
        /// records the scaled width and this view for CenterMedia and places the item by mode.
        /// Example: right aligned, half window 930, item width 600: (930 - 600) / 2 + 930 = 1095.
        /// </summary>
        private double GetSpeechMediaHorizontalPosition(SpeechAlignType alignment, ScatterViewItem scatterItem, double targetScale = 1)
        {
            if (ScatterView.speechMediaScreenPercentage > 0.9)
            {
                double width;
                if (scatterItem.ActualWidth > scatterItem.ActualHeight)
                {
                    width = ScatterView.speechWindowSize.Width;
                }
                else
                {
                    var canvas = MainCanvas;
                    width = canvas == null ? 1920 : canvas.ActualWidth;
                }
                return (width - scatterItem.ActualWidth * targetScale) * 0.5;
            }

            ScatterView.mediaItemWidth = scatterItem.ActualWidth * targetScale;
            ScatterView.scatterView_mediaItems = this;

            var halfSpeechWindowSize = speechWindowSize.Width / 2;

            if (alignment == SpeechAlignType.RightAligned)
            {
                if (ScatterView.mediaItemWidth < halfSpeechWindowSize)
                {
                    return (halfSpeechWindowSize - ScatterView.mediaItemWidth) / 2 + halfSpeechWindowSize;
                }
                else
                {
                    return halfSpeechWindowSize;
                }
            }
            else if (alignment == SpeechAlignType.LeftAligned)
            {
                if (ScatterView.mediaItemWidth < halfSpeechWindowSize)
                {
                    return (halfSpeechWindowSize - ScatterView.mediaItemWidth) / 2;
                }
                else
                {
                    return 0;
                }
            }
            else if (alignment == SpeechAlignType.SpeechDualLeft || alignment == SpeechAlignType.SpeechSingleLeft)
            {
                return (speechWindowSize.Width * ScatterView.webCamScreenSpacePercentage) + ScatterView.mediaOffset;
            }
            else if (alignment == SpeechAlignType.SpeechDualRight || alignment == SpeechAlignType.SpeechSingleRight)
            {
                return ScatterView.mediaOffset;
            }

            return 0;
        }

        /// <summary>
        /// Centres the scaled item vertically in the speech window; with height 1040 and an item of
        /// 900 at 0.872 it returns 520 - 392.4 = 127.6.
        /// </summary>
        public static double GetSpeechMediaVerticalPosition(ScatterViewItem scatterItem, double targetScale = 1)
        {
            return (ScatterView.speechWindowSize.Height / 2) - ((scatterItem.ActualHeight) * targetScale) / 2;
        }

        /// <summary>
        /// Panel height is the canvas height less the library's footprint: 80 px when collapsed or
        /// unpinned, its actual height when pinned and open, and nothing in full screen, in clean
        /// UI inside a workspace, or without a library view model. Each dimension is at least 1 so
        /// later divisions by PanelSize don't hit zero.
        /// </summary>
        public void SetPanelSize(bool useFullScreen = false)
        {
            var height = this.MainCanvas.ActualHeight;
            var settings = Locator.Current.GetService<PlayerSettings>();
            var shellViewModel = Locator.Current.GetService<IShellContentViewModel>();
            bool cleanUi = settings?.UseCleanUI == true && shellViewModel?.InWorkspace == true;
            if (!useFullScreen && !cleanUi && AppInfo.Instance.CurrentLibraryVM != null)
            {
                height -= AppInfo.Instance.CurrentLibraryVM.Collapsed || !AppInfo.Instance.CurrentLibraryVM.Pinned
                        ? 80  //Library collapsed size
                        : LibraryView.ActualHeight;
            }

            const int MinCanvasSize = 1;
            double width2 = Math.Max(this.MainCanvas.ActualWidth, MinCanvasSize);
            double height2 = Math.Max(height, MinCanvasSize);
            PanelSize = new Size(width2, height2);
        }

        /// <summary>
        /// Null events are ignored; matching streams are removed immediately.
        /// </summary>
        private void ProcessRemoveVideoStreamEvent(RemoveVideoStreamEvent rvse)
        {
            if (rvse is not null)
            {
                this.RemoveAll(rvse.IsMatch, true);
            }
        }

        /// <summary>
        /// Clears, and so disposes, only the loaded-time subscriptions; the constructor's
        /// subscriptions stay until Dispose.
        /// </summary>
        private void ScatterViewUnloaded(object sender, RoutedEventArgs e)
        {
            this.scatterLoadedDisp?.Clear();
        }

        #region IDisposable Support
        private bool disposed = false;

        /// <summary>
        /// Managed cleanup runs only on the Dispose() path; the finalizer path just sets the flag.
        /// The flag turns repeated calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    this.Unloaded -= ScatterViewUnloaded;
                    scatterLoadedDisp?.Dispose();
                    disposables.Dispose();
                    disposables = null;
                }

                disposed = true;
            }
        }

        ~ScatterView()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // The finalizer isn't needed once managed cleanup has run.
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Applies vis to the webcam item whose connection moniker matches the background camera's,
        /// only while that camera is showing; the comparison uses an instance fetched again from
        /// the locator, and the ref argument is only read.
        /// </summary>
        private void SetBgCamVisibility(Visibility vis, ref PitchCameraBackgroundViewModel bgCameraVM)
        {
            if (bgCameraVM.STAGE_BgCamShowing)
            {
                var bgCameraViewModel = Locator.Current.GetService<PitchCameraBackgroundViewModel>();

                var toModify = this.MainCanvas.Children.Cast<ScatterViewItem>().ToList();
                foreach (var item in toModify)
                {
                    if (item.MIVM is WebcamConnectionViewModel cvm)
                    {
                        if (cvm.ConnectionMoniker == bgCameraViewModel.ConnectMoniker)
                        {
                            item.Visibility = vis;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Candidate grid for GridStack; AspectRatio holds the cell height the grid allows, not a
        /// width-to-height ratio, and GridStack keeps the candidate with the largest.
        /// </summary>
        public class ViewPortLayout
        {
            public ViewPortLayout(int _rows, int _columns, double _aspectRatio)
            {
                this.Rows = _rows; this.Columns = _columns; this.AspectRatio = _aspectRatio;
            }

            public int Rows { get; set; }

            public int Columns { get; set; }

            public double AspectRatio { get; set; }
        }
    }
}
