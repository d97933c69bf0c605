/*
 * Manages the Stage's content: the view-model binding, the background and branding overlay, the
 * pointer and timer handlers, and the scatter items spawned for TUIO pucks. A puck's
 * TuioContentDefinition either names a layout, which SpawnLayoutContentAsync loads and expands
 * into several items, or gives a media path, which SpawnMediaContentAsync turns into one item.
 * Each spawn returns TuioContentInstance records tied to its item only by a fresh Guid. The
 * ScatterViewItem is realized asynchronously, so CaptureScatterItemsAsync, RecalculateZTiersAsync
 * and RemoveContentInstancesAsync look items up by that Guid, and the first two retry until a
 * deadline. Puck state lives in _activeTuioPucks and _tuioPuckStack, which ClearTrackedPucks
 * disposes and empties.
 */
using DevExpress.Utils;
using MahApps.Metro.Controls;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Fennedor.Controls;
using Fennedor.Helpers;
using Fennedor.Input;
using Fennedor.Input.Utility;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Interfaces;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services.WindowsServices;
using Point = System.Windows.Point;
using System.Numerics;
using Fennedor.Reactiv.Services.Licensing;
using SimpleImpersonation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Interop;
using System.Diagnostics.Eventing.Reader;
using System.Security.Permissions;
using Fennedor.Reactiv.ViewModels.Speech;
using CefSharp.DevTools.HeadlessExperimental;
using System.Net.Http;
using System.Net.WebSockets;
using Microsoft.Xaml.Behaviors;
using System.Security.Cryptography;
using TuioNet.Demo;

namespace Fennedor.Reactiv.Views
{
    public partial class StageView : UserControl, IWorkArea, IViewFor<StageViewModel>, IActivatableView, IDisposable
    {
        #region Properties

        /// <summary>
        /// Backed by the ViewModelProperty dependency property, so bindings and ReactiveUI
        /// activation see the same value through both accessors.
        /// </summary>
        public StageViewModel ViewModel
        {
            get { return (StageViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // The explicit cast throws InvalidCastException for any object that is not a
            // StageViewModel; null passes through and clears the property.
            set => ViewModel = (StageViewModel)value;
        }

        public ScaleTransform Scale
        {
            get { return scale; }
        }

        public Size ScreenSpaceDimensions
        {
            // RenderSize is zero until the control has been through its first layout pass.
            get { return this.RenderSize; }
        }

        public MultitouchInkCanvas ItemCanvas
        {
            get { return itemCanvas; }
            set { itemCanvas = value; }
        }

        public FauxDrawingState CurrentlyFauxDrawingContext
        {
            get;
            private set;
        }

        // Lazy retrieval of LibraryView now it is nested deep in the actual LibraryView which will exist before the StageView
        public LibraryView3 LibraryView
        {
            get
            {
                // The result is cached only once a LibraryView3 has been found. Until then every
                // get repeats the walk from the ViewModelViewHost parent to its Grid parent and
                // through the Grid's visual descendants. If any step finds nothing, the getter
                // returns null.
                if (_LibraryView == null)
                {
                    var vmv = LogicalTreeHelper.GetParent(this) as Fennedor.Controls.ViewModelViewHost;
                    if (vmv != null)
                    {
                        var grid = LogicalTreeHelper.GetParent(vmv) as Grid;
                        if (grid != null)
                        {
                            // Takes the first LibraryView3 in the Grid's visual descendants, in
                            // the order that VisualTreeDescendants yields them.
                            _LibraryView = grid.VisualTreeDescendants().OfType<LibraryView3>().FirstOrDefault();
                        }
                    }
                }

                return _LibraryView;
            }
        }

        #endregion

        #region Methods
        public async void UpdateBGInView(MediaItemViewModel bgVM)
        {
            var currentApp = AppInfo.Instance.CurrentApp;

            var licensingService = Locator.Current.GetService<LicensingService>();

            // When the Speech app runs without a suite license, the background is cleared and
            // UpdateBrandingImage is skipped, so any branding state from before stays as it was.
            if (!licensingService.CanRunSuite && currentApp == AppID.Speech)
            {
                PART_BackgroundContent.ViewModel = null;
                return;
            }

            // Assigning null first means the next assignment is a change even when bgVM is the
            // instance already shown, so a host that reacts only to changes reloads it.
            PART_BackgroundContent.ViewModel = null;
            PART_BackgroundContent.ViewModel = bgVM;
            UpdateBrandingImage(bgVM);


        }



        #region Tuio Layout Content


        /// <summary>
        /// Spawns all scatter items from a TUIO puck's LayoutModel.
        /// Web camera entries are added to the Stage-local WebCamScatterView
        /// instead of the workspace ScatterView.
        /// Uses the baked MediaType from the LayoutModel / TuioContentDefinition.
        /// </summary>
        private async Task<List<TuioContentInstance>> SpawnLayoutContentAsync(TuioContentDefinition content, double baseZ)
        {
            // Each early exit below returns this empty list, never null, so callers can enumerate
            // the result without a null check.
            var results = new List<TuioContentInstance>();

            if (content == null || string.IsNullOrWhiteSpace(content.LayoutName))
                return results;

            // The load runs on a worker thread. Awaiting it from the UI thread resumes here on the
            // dispatcher, so the scatter view calls below stay on the UI thread.
            var layout = await LoadLayoutByNameAsync(content.LayoutName);
            if (layout == null)
            {
                ShowTuioDebugMessage($"Layout not found: {content.LayoutName}");
                return results;
            }

            if (layout.ScatterItems == null || layout.ScatterItems.Count == 0)
                return results;

            // Changes the caller's definition so it holds the name stored in the layout file,
            // which can differ from the name it was looked up by.
            if (!string.IsNullOrWhiteSpace(layout.Name))
                content.LayoutName = layout.Name;

            // Applied before any item is added, so the camera zoom is already in place when the
            // items appear.
            ApplyCameraBackgroundFromLayout(layout);

            foreach (var item in layout.ScatterItems)
            {
                try
                {
                    bool isWebcam = item.MediaType == LayoutModel.MediaType.WebCam;

                    // The factory may return null for an entry it cannot build; that entry is
                    // skipped and gets no record.
                    MediaItemViewModel vm = StageLayoutContentFactory.CreateViewModel(item);

                    if (vm == null)
                        continue;

                    // A fresh Guid per spawn is the only link between the returned record and the
                    // ScatterViewItem that FindScatterItemByViewModelId finds later.
                    vm.Id = Guid.NewGuid();
                    vm.LoadedFromLayouts = true;
                    // Only non-webcam items are marked as TUIO-managed.
                    if (!isWebcam)
                        vm.IsTuioManaged = true;

                    // With content.ZOffset 2, item.ZIndex 3 and baseZ 10, relativeZ is 5 and
                    // vm.ZIndex is 15. Math.Round rounds halves to even, so 10.5 would give 10.
                    double relativeZ = content.ZOffset + item.ZIndex;
                    vm.ZIndex = (int)Math.Round(baseZ + relativeZ);

                    // Webcams (by baked MediaType) go to the Stage WebCamScatterView overlay;
                    // everything else goes to the workspace ScatterView.
                    var targetScatter = GetScatterViewForMediaType(item.MediaType);
                    // A null target (the lookup threw) drops the item silently; no record is
                    // added.
                    if (targetScatter == null) continue;

                    ScatterViewHelper.AddScatterItemToScatterView(
                        new Point(item.Position.X, item.Position.Y),
                        targetScatter,
                        vm
                    );

                    // Each item gets a 50 ms pause before the next one is added. An exception from
                    // any step skips the item, and it gets no record.
                    await Task.Delay(50);

                    // The offset is kept relative to baseZ, so CaptureScatterItemsAsync can
                    // reapply it against whatever baseZ it is given.
                    results.Add(new TuioContentInstance
                    {
                        ViewModelId = vm.Id,
                        ZOffset = relativeZ,
                        IsWebcam = isWebcam
                    });
                }
                catch (Exception)
                {
                    // swallow
                }
            }

            return results;
        }

        /// <summary>
        /// Spawns a single MediaItemViewModel from the content's media path onto the Stage.
        /// </summary>
        private async Task<TuioContentInstance> SpawnMediaContentAsync(
            TuioContentDefinition content,
            System.Numerics.Vector2 tuioPosition,
            double baseZ,
            bool scaleToFitScatterView)
        {
            // Returns null when the path is blank, no view model can be built, the ShellCV
            // ancestor is missing, or any step throws.
            if (content == null || string.IsNullOrWhiteSpace(content.MediaPath))
                return null;

            try
            {
                MediaItemViewModel vm = FolderViewModel.CreateFileObject(content.MediaPath);
                if (vm == null)
                    return null;

                vm.IsHyperLinkMedia = true;
                vm.IsTuioManaged = true;
                vm.ScaleToFitScatterView = scaleToFitScatterView;

                // Image view models are switched to indirect loading before the item is generated.
                if (vm is ImageViewModel imageVm)
                    imageVm.DirectLoad = false;

                try
                {
                    // The backing-file task is started but not awaited, so the item spawns whether
                    // or not the file is cached yet; any exception thrown directly by the call is
                    // caught here.
                    var cacheTask = ReactivSuite.EnsureBackingFile(content.MediaPath);
                    if (cacheTask != null)
                    {
                        cacheTask.ContinueWith(t =>
                        {
                            try
                            {
                            }
                            catch
                            {
                            }
                        }, TaskContinuationOptions.OnlyOnFaulted);
                    }
                }
                catch
                {
                }

                vm.Id = Guid.NewGuid();

                // The same point goes into both the view model's position and the generation call
                // further down.
                var position = ResolveContentPosition(content, tuioPosition);
                vm.PositionX = position.X;
                vm.PositionY = position.Y;

                // A Scale of zero or less falls back to 1.0.
                vm.Scale = content.Scale > 0 ? content.Scale : 1.0;
                // Unlike layout items, only the definition's ZOffset is added to baseZ here; with
                // baseZ 10 and ZOffset 2.4 the item gets 12.
                vm.ZIndex = (int)Math.Round(baseZ + content.ZOffset);

                // ShellCV is found by name among the visual ancestors; when it is absent nothing
                // is spawned.
                var shellCV = Util.GetVisualAncestor<UserControl>(this, "ShellCV");
                if (shellCV == null)
                    return null;

                ScatterViewHelper.GenerateScatterItemFromFilePath(shellCV, vm, position);

                await Task.Delay(50);

                return new TuioContentInstance
                {
                    ViewModelId = vm.Id,
                    ZOffset = content.ZOffset,
                    IsWebcam = false
                };
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Positions are fractions of the workspace ScatterView's RenderSize, and an explicit
        /// content position takes precedence over the puck's. On a 1920×1080 view a TUIO point of
        /// (0.25, 0.5) becomes (480, 540). Returns (0, 0) with no ScatterView, and (100, 100)
        /// before layout has run or on error.
        /// </summary>
        private Point ResolveContentPosition(TuioContentDefinition content, System.Numerics.Vector2 tuioPosition)
        {
            try
            {
                var scatterView = PART_ScatterView;
                if (scatterView == null)
                    return new Point(0, 0);

                double w = scatterView.RenderSize.Width;
                double h = scatterView.RenderSize.Height;

                if (w <= 0 || h <= 0)
                    return new Point(100, 100);

                if (content != null && content.HasExplicitPosition)
                    return new Point(w * content.Position.X, h * content.Position.Y);

                return new Point(w * tuioPosition.X, h * tuioPosition.Y);
            }
            catch (Exception)
            {
                return new Point(100, 100);
            }
        }

        /// <summary>
        /// Routes a layout-spawned item to the right ScatterView: a content entry with
        /// MediaType==Webcam maps to the overlay WebCamScatterView; everything else
        /// stays on the workspace ScatterView.
        /// </summary>
        private ScatterView GetScatterViewForMediaType(LayoutModel.MediaType mediaType)
        {
            try
            {
                // If the webcam overlay cannot be found, webcam items fall back to the workspace
                // ScatterView instead of being dropped.
                if (mediaType == LayoutModel.MediaType.WebCam)
                {
                    var overlay = GetWebcamScatterView();
                    if (overlay != null)
                        return overlay;
                }
                return PART_ScatterView;
            }
            catch (Exception) { return null; }
        }

        private ScatterView GetWebcamScatterView()
        {
            // Once found, the overlay is cached for the life of the view. A lookup that returns
            // null is not cached, so it is tried again on the next call.
            if (_webcamScatterView != null)
                return _webcamScatterView;

            try
            {
                var shellCV = Util.GetVisualAncestor<UserControl>(this, "ShellCV");
                if (shellCV == null)
                    return null;

                _webcamScatterView = VisualUtility.FindChild(shellCV, ScatterView.WebCamScatterViewName) as ScatterView;
                return _webcamScatterView;
            }
            catch (Exception)
            {
                _webcamScatterView = null;
                return null;
            }
        }

        /// <summary>
        /// Finds a ScatterViewItem whose backing media VM has the given Id, checking
        /// both the workspace ScatterView and the Stage's WebCamScatterView overlay.
        /// Returns null during the async settle window before a spawned item is realized.
        /// </summary>
        private ScatterViewItem FindScatterItemByViewModelId(Guid vmId)
        {
            try
            {
                // The workspace ScatterView is searched first, then the webcam overlay, so the
                // first match wins if an Id were present in both.
                var item = FindScatterItemInScatter(PART_ScatterView, vmId);
                if (item != null)
                    return item;
                return FindScatterItemInScatter(GetWebcamScatterView(), vmId);
            }
            catch (NullReferenceException)
            {
                return null; // async layout: MainCanvas.Children not realized yet
            }
        }

        private static ScatterViewItem FindScatterItemInScatter(ScatterView scatterView, Guid vmId)
        {
            // A ScatterView whose MainCanvas is not created yet counts as having no items.
            if (scatterView == null || scatterView.MainCanvas == null)
                return null;

            var items = scatterView.CurrentItemsList();
            if (items == null) return null;

            return items.FirstOrDefault(svi =>
                svi.MIVM != null && svi.MIVM.Id == vmId);
        }

        private async Task CaptureScatterItemsAsync(IEnumerable<TuioContentInstance> instances, double baseZ)
        {
            if (instances == null)
                return;

            // Copied into a list so matched entries can be removed without touching the caller's
            // collection.
            var pending = instances.ToList();
            if (pending.Count == 0)
                return;

            // The polling deadline reuses MOUSEINACTIVTYELAPSED as its span in milliseconds.
            // Entries still unmatched when it passes are left with whatever ZIndex they had.
            var timeout = DateTime.UtcNow + TimeSpan.FromMilliseconds(Fennedor.Reactiv.Views.StageView.MOUSEINACTIVTYELAPSED);
            while (pending.Count > 0 && DateTime.UtcNow < timeout)
            {
                // Walks backwards so RemoveAt(i) only shifts entries that have already been
                // visited in this pass.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        var item = pending[i];
                        var scatterItem = FindScatterItemByViewModelId(item.ViewModelId);
                        // Not realized yet; the entry stays pending for the next pass.
                        if (scatterItem == null)
                            continue;

                        // With baseZ 20 and a recorded ZOffset of 5, both the panel ZIndex and the
                        // view model's ZIndex become 25, so the two stay in agreement.
                        int z = (int)Math.Round(baseZ + item.ZOffset);
                        Panel.SetZIndex(scatterItem, z);
                        if (scatterItem.MIVM != null)
                            scatterItem.MIVM.ZIndex = z;

                        pending.RemoveAt(i);
                    }
                    catch (NullReferenceException)
                    {
                        // An entry whose lookup throws NullReferenceException is dropped rather
                        // than retried.
                        pending.RemoveAt(i);
                    }
                }

                if (pending.Count > 0)
                    await Task.Delay(StageView.TuioZStride);
            }
        }

        private async Task RemoveContentInstancesAsync(List<TuioContentInstance> instances)
        {
            // Items are removed one at a time with a 30 ms gap. An instance whose item cannot be
            // found, whether not realized yet or already gone, is skipped with no retry.
            if (instances == null || instances.Count == 0)
                return;

            foreach (var item in instances)
            {
                try
                {
                    var scatterItem = FindScatterItemByViewModelId(item.ViewModelId);
                    if (scatterItem != null)
                    {
                        scatterItem.Remove(0, true);
                        await Task.Delay(30);
                    }
                }
                catch (Exception) { }
            }

            // One more TuioZStride wait after the last removal, even when nothing was found.
            await Task.Delay(StageView.TuioZStride);
        }

        /// <summary>
        /// Recalculates ZIndexes for all TUIO puck content on the Stage based on LIFO
        /// stacking order and z-offsets. This "smoothly" shifts content Z-levels
        /// when either the stacking order changes or individual items are removed.
        /// </summary>
        private async Task RecalculateZTiersAsync()
        {
            try
            {
                // Pucks listed in the stack but absent from _activeTuioPucks are skipped and do
                // not advance the cursor.
                var stackSnapshot = _tuioPuckStack.ToList(); // [Bottom: Oldest ... Top: Newest]
                var plannedZIndexes = new List<(Guid vmId, int absoluteZ)>();

                // The cursor hands out one ZIndex per item across all pucks, starting at 1.
                // Example: a bottom puck with base offsets [0, 1] and one rotation item, then a
                // top puck with one base item. The bottom puck's base items get 1 and 2 (BaseZTier
                // 1, MaxBaseContentZ 2) and its rotation item gets 3. The top puck's base item
                // gets 4 (BaseZTier 4, MaxBaseContentZ 4).
                int currentAbsoluteZCursor = 1;
                for (int i = 0; i < stackSnapshot.Count; i++)
                {
                    int pid = stackSnapshot[i];
                    if (_activeTuioPucks.TryGetValue(pid, out var state) && state != null)
                    {
                        // 1. Calculate base content ZIndexes for this puck
                        var sortedBaseContent = (state.BaseContent?.Where(x => x != null && !x.IsWebcam).ToList() ?? new List<TuioContentInstance>()).OrderBy(x => x.ZOffset).ToList();
                        state.BaseZTier = currentAbsoluteZCursor;
                        foreach (var inst in sortedBaseContent)
                        {
                            plannedZIndexes.Add((inst.ViewModelId, currentAbsoluteZCursor));
                            currentAbsoluteZCursor++;
                        }
                        // For a puck with no base content this equals BaseZTier minus one.
                        state.MaxBaseContentZ = currentAbsoluteZCursor - 1;

                        // 2. Calculate rotation content ZIndexes, strictly appended ON TOP of base items
                        var sortedRotationContent = (state.RotationContent?.Where(x => x != null && !x.IsWebcam).ToList() ?? new List<TuioContentInstance>()).OrderBy(x => x.ZOffset).ToList();
                        foreach (var inst in sortedRotationContent)
                        {
                            plannedZIndexes.Add((inst.ViewModelId, currentAbsoluteZCursor));
                            currentAbsoluteZCursor++;
                        }
                    }
                }

                if (plannedZIndexes.Count == 0) return;

                var pending = plannedZIndexes;
                var timeout = DateTime.UtcNow + TimeSpan.FromMilliseconds(Fennedor.Reactiv.Views.StageView.MOUSEINACTIVTYELAPSED);
                while (pending.Count > 0 && DateTime.UtcNow < timeout)
                {
                    for (int i = pending.Count - 1; i >= 0; i--)
                    {
                        try
                        {
                            var (vmId, absoluteZ) = pending[i];
                            // Only the workspace ScatterView is searched; webcam items were
                            // excluded from the plan above.
                            var scatterItem = FindScatterItemInScatter(PART_ScatterView, vmId);
                            if (scatterItem == null)
                                continue;

                            Panel.SetZIndex(scatterItem, absoluteZ);
                            if (scatterItem.MIVM != null)
                                scatterItem.MIVM.ZIndex = absoluteZ;

                            pending.RemoveAt(i);
                        }
                        catch (NullReferenceException)
                        {
                            pending.RemoveAt(i);
                        }
                    }

                    if (pending.Count > 0)
                        await Task.Delay(StageView.TuioZStride);
                }

            }
            catch (Exception)
            {
                // swallow
            }
        }

        /// <summary>
        /// Rebuilds the Stage's item stack into one contiguous, non-colliding
        /// ZIndex sequence that keeps the current on-screen order and starts
        /// at the lowest ZIndex currently in use.
        /// </summary>
        private async Task RepairStageZIndexesContiguousAsync()
        {
            try
            {
                var scatterView = PART_ScatterView;
                // Nothing happens when there is no ScatterView, its canvas does not exist yet, or
                // it holds no items.
                if (scatterView?.MainCanvas == null)
                    return;

                var items = scatterView.CurrentItemsList()
                    ?.Where(x => x != null)
                    .ToList();

                if (items == null || items.Count == 0)
                    return;

                // Walk the on-screen stack bottom-to-top: lowest authored ZIndex
                // first, ties broken by CurrentItemsList() index (browse order).
                // Equal VALUES keep the tie-break; duplicates become distinct.
                var ordered = items
                    .Select((svi, idx) => (svi, idx, z: Panel.GetZIndex(svi)))
                    .OrderBy(x => x.z)
                    .ThenBy(x => x.idx)
                    .ToList();

                // Renumbering starts at the smallest current ZIndex. Example: ZIndexes [5, 3, 5]
                // at list indices 0, 1 and 2 sort to (3, idx 1), (5, idx 0), (5, idx 2) and become
                // 3, 4 and 5.
                int nextZ = ordered.Min(x => x.z);
                for (int i = 0; i < ordered.Count; i++)
                {
                    var scatterItem = ordered[i].svi;
                    if (scatterItem == null) continue;

                    Panel.SetZIndex(scatterItem, nextZ);
                    if (scatterItem.MIVM != null)
                        scatterItem.MIVM.ZIndex = nextZ;
                    nextZ++;
                }
            }
            catch (Exception)
            {
                // swallow
            }

            // The early returns above skip this delay; it runs only after the loop finishes or an
            // exception is swallowed.
            await Task.Delay(1);
        }

        private void ClearTrackedPucks()
        {
            try
            {
                // Dispose active puck states first
                foreach (var state in _activeTuioPucks.Values)
                {
                    state?.Dispose();
                }
                _activeTuioPucks.Clear();
                _tuioPuckStack.Clear();
            }
            catch (Exception)
            {
                // swallow
            }
        }

        // Removes all scatter items from the Stage (workspace + webcam ScatterView)
        // and clears the per-puck content tracking.
        private async Task ClearEntireStageAsync()
        {
            // Both ScatterViews are emptied before tracking is cleared. The overlay lookup may
            // return null here when ShellCV or the overlay cannot be found.
            RemoveAllItemsFromScatterView(PART_ScatterView);
            RemoveAllItemsFromScatterView(GetWebcamScatterView());
            ClearTrackedPucks();
            await Task.Delay(250); // allow Remove animations to run
        }
        private async Task<LayoutModel> LoadLayoutByNameAsync(string layoutName)
        {
            // Returns null without touching the disk when either the name or the layouts folder is
            // blank.
            if (string.IsNullOrWhiteSpace(layoutName) || string.IsNullOrWhiteSpace(_tuioStageLayoutsFolder))
                return null;

            // Load the layout on a worker thread.
            return await Task.Run(() =>
            {
                return StageLayoutLoader.LoadByLayoutName(layoutName, _tuioStageLayoutsFolder);
            });
        }

        /// <summary>
        /// Applies the layout's camera background zoom to the workspace when the layout
        /// has an active camera background.
        /// </summary>
        private void ApplyCameraBackgroundFromLayout(LayoutModel layout)
        {
            if (layout == null || !layout.CameraBGActive)
                return;

            try
            {
                // If the camera background view model is not registered, nothing is applied.
                var cameraVM = Locator.Current.GetService<PitchCameraBackgroundViewModel>();
                cameraVM?.RestoreWorkspaceZoom(layout.CameraBGZoomScale, layout.CameraBGZoomCenter);
            }
            catch (Exception)
            {
                // swallow — camera background failure should not break layout spawning
            }
        }

        /// <summary>
        /// Resolves the local workspace root: the current presentation's root folder,
        /// else its first root project path, else the first Stage or Scribble storage
        /// folder in the library.
        /// </summary>
        private string GetTuioWorkspaceRoot()
        {
            // Prefer the current presentation's root folder.
            string root = AppInfo.Instance.CurrentPresentation?.RootFolder?.AbsolutePath;
            if (!string.IsNullOrWhiteSpace(root))
                return root;

            // Fall back to the first RootProjectPath on the current presentation.
            if (AppInfo.Instance.CurrentPresentation?.RootProjectPaths != null &&
                AppInfo.Instance.CurrentPresentation.RootProjectPaths.Count > 0)
            {
                var roots = AppInfo.Instance.CurrentPresentation.RootProjectPaths;
                // The first entry is returned as it stands, even if it is blank.
                return roots[0];
            }

            // Final fallback: scan the library folder collection for a storage folder.
            var library = Locator.Current.GetService<Fennedor.Reactiv.ViewModels.LibraryViewModel>();
            if (library?.Folders != null)
            {
                foreach (var folder in library.Folders)
                {
                    // The first Stage or Scribble storage folder, in the library's collection
                    // order, wins.
                    if (folder.IsStageStorageFolder || folder.IsScribbleStorageFolder)
                        return folder.AbsolutePath;
                }
            }

            // Null when no presentation path and no storage folder is available.
            return null;
        }

        #endregion


        private void UpdateBrandingImage(MediaItemViewModel background)
        {
            var licensingService = Locator.Current.GetService<LicensingService>();

            // Without a suite license the branding overlay is hidden whatever the background is.
            if (!licensingService.CanRunSuite)
            {
                ViewModel.HasBrandingImage = false;
                return;

            }
            if (background != null)
            {
                if (!String.IsNullOrWhiteSpace(background.BrandingImagePath) && File.Exists(background.BrandingImagePath))
                {
                    // Scales branding coordinates from the design canvas to PART_Root's actual
                    // size. If the root is half as wide as CanvasWidth, w is 0.5 and a
                    // BrandingImageX of 200 becomes 100. Before layout, ActualWidth and
                    // ActualHeight are 0, so every scaled value is 0.
                    double w = PART_Root.ActualWidth / StageBackgroundSettingsViewModel.CanvasWidth;
                    double h = PART_Root.ActualHeight / StageBackgroundSettingsViewModel.CanvasHeight;
                    ViewModel.BrandingImageScaledX = background.BrandingImageX * w;
                    ViewModel.BrandingImageScaledY = background.BrandingImageY * h;
                    ViewModel.BrandingImageScaledWidth = background.BrandingImageWidth * w;
                    ViewModel.BrandingImageScaledHeight = background.BrandingImageHeight * h;
                    // The flag is set only when it is false, so no redundant change is raised when
                    // branding was already shown.
                    if (!ViewModel.HasBrandingImage)
                        ViewModel.HasBrandingImage = true;
                    return;
                }
                // A blank branding path or a missing file hides the overlay. A null background
                // leaves HasBrandingImage unchanged.
                ViewModel.HasBrandingImage = false;
            }
        }
        public void FocusTopmostItem(Func<ScatterViewItem, bool> predicate)
        {
            // Focus the topmost visible matching item, otherwise the background
            var sv = Locator.Current.GetService<Reactiv.Controls.Interfaces.IShellContentView>();
            var parentItems = PART_ScatterView.CurrentItemsList();
            // When no IShellContentView is registered, only the workspace items are considered.
            var childItems = sv?.WebcamScatterView.CurrentItemsList() ?? new List<ScatterViewItem>();
            // Non-capture webcam connections get key 0 and all other items get key 1, so the
            // descending sort puts them last. A plain item at ZIndex 2 therefore wins over such a
            // webcam at ZIndex 50. Within each group the highest view-model ZIndex comes first.
            var orderedItems =
                parentItems.Concat(childItems).Where(x => x.IsVisible && x.MIVM != null && predicate(x))
                    .OrderByDescending(x => (x.MIVM is WebcamConnectionViewModel webcamVM && !webcamVM.IsCaptureDevice) ? 0 : 1)
                    .ThenByDescending(x => x.MIVM.ZIndex)
                ;
            var grabFocus = orderedItems.FirstOrDefault();
            if (grabFocus != null)
            {
                grabFocus.Focus();
                return;
            }
            // With no visible item passing the predicate, focus goes to the background view.
            BackgroundView.Focus();

        }

        #endregion Methods

        #region Event Handlers

        protected override void OnPreviewTouchDown(TouchEventArgs e)
        {
            // Touch and stylus input are wrapped in ReactivPointerArgs and meet in the same
            // pointer path.
            OnPreviewPointerDown(new ReactivPointerArgs(e));
        }

        protected override void OnPreviewStylusDown(StylusDownEventArgs e)
        {
            // Stylus events that InputHelpers does not classify as stylus do not reach the pointer
            // path from here.
            if (InputHelpers.IsStylus(e.StylusDevice))
                OnPreviewPointerDown(new ReactivPointerArgs(e));
        }

        protected async void OnPreviewPointerDown(ReactivPointerArgs e)
        {
            // All Stage pointer-down handling goes through HandleStagePointerDown.
            HandleStagePointerDown(e);
        }

        protected override void OnPreviewTouchMove(TouchEventArgs e)
        {
            // Touch moves go to the hold service, if one is set, so it can follow movement during
            // a hold.
            touchHoldService?.HoldOnMove(this, new ReactivPointerArgs(e));
        }
        private void DoubleTapCheckTimerElapsed(object sender, EventArgs e)
        {
            // Acts only when the annotation control's view model annotates a MediaItemViewModel
            // background.
            var annotationVM = AnnotationControl.DataContext as AnnotationViewModel;
            var annotatingBackground = annotationVM?.Parent as MediaItemViewModel;
            if (annotationVM != null && annotatingBackground != null)
            {
                if (annotatingBackground.DisableControls)
                {
                    // Flips the flag rather than setting it, so each elapsed check tells the view
                    // model about another update.
                    annotationVM.ControlsInactiveUpdated = !annotationVM.ControlsInactiveUpdated;
                    ResetInactivityControls();
                }

                // When the background's controls are disabled, the toolbar is shown and the
                // inactivity countdown restarts; otherwise the toolbar is hidden.
                ShowToolbar(annotatingBackground.DisableControls);
            }

            // The timer is stopped on every path, so each start gives at most one check.
            doubleTapCheckTimer.Stop();
        }

        private void MouseInactivityTimerElapsed(object sender, EventArgs e)
        {
        }

        private void InactivityTimerElapsed(object sender, EventArgs e)
        {
            var annotationVM = ViewModel?.AnnotationViewModel;

            // The toolbar is hidden only when no annotation editing, color, pen or size picker is
            // active.
            if (annotationVM != null && !annotationVM.EditMode && !annotationVM.ColorPickerEnabled && !annotationVM.PenSelectEnabled && !annotationVM.SizeSelectEnabled)
            {
                if (!annotationVM.IsToolBarMoving)
                {
                    ShowToolbar(false);
                }
                else
                {
                    // While the toolbar is being moved, the countdown is started again instead of
                    // hiding it.
                    if (inactivityTimer != null)
                    {
                        inactivityTimer.Interval = TimeSpan.FromMilliseconds(INACTIVTYELAPSED);
                        inactivityTimer.Start();
                    }
                }
            }

            // Runs on every path, so the inactivity timer is running again after each elapsed
            // event, including after the toolbar was hidden.
            ResetInactivityControls();
        }

        public void ResetInactivityControls()
        {
            var background = ViewModel?.Background;
            // Sets the interval to INACTIVTYELAPSED milliseconds and starts the timer; this
            // assumes inactivityTimer has already been created.
            inactivityTimer.Interval = TimeSpan.FromMilliseconds(INACTIVTYELAPSED);
            inactivityTimer.Start();
        }
        #endregion Event Handlers
    }
}
