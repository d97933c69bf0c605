/*
 * Saves, overwrites and restores stage layouts: records of the items on the media and webcam
 * scatter views, plus the pitch camera background zoom, written as a layout file and a PNG
 * thumbnail under the stage data folder's "stageLayouts" directory. SaveLayout and ReplaceLayout
 * both capture items through SaveScatterItems, which mutes live video. They then take a snapshot
 * and write the file with workspace-relative paths, switching back to absolute paths afterwards.
 * Next they place the model into RecentLayouts in case-insensitive name order and unmute the
 * devices. LoadLayout clears both scatter views and the background camera and rebuilds every item
 * through StageLayoutContentFactory; unless told to skip, it then re-saves the layout so the new
 * LastOpened is kept. SelectNextRecentLayout cycles through RecentLayouts after waiting up to five
 * seconds for that list to fill, and on wall builds a loaded layout can also run external
 * executables or HTTP calls.
 */
using System.Windows;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Reactiv;
using System.Threading.Tasks;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels.Speech;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using System.IO;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Views;
using Fennedor.Helpers;
using System.Windows.Media.Imaging;
using System;
using System.Windows.Controls;
using Fennedor.Input.Utility;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Net.Http;
using System.Text;
using System.Diagnostics;
using System.Reactive.Linq;
using Splat;

namespace Fennedor.Reactiv.Controls
{
    public class LayoutService
    {
        /// <summary>
        /// Used only to show and clear the busy indicator around a cycled layout load.
        /// </summary>
        private readonly IShellContentViewModel _shellContentViewModel;
        /// <summary>
        /// Owns RecentLayouts, which every save path keeps sorted by name, and performs the actual
        /// layout file write.
        /// </summary>
        private readonly StageLayoutsViewModel _stageLayoutsViewModel;
        /// <summary>
        /// Position in RecentLayouts of the layout last picked by cycling. It starts at 0, so the
        /// first cycle picks index 1: with 3 entries, (0 + 1) % 3 = 1.
        /// </summary>
        private int currentSelectedIndex = 0;
        /// <summary>
        /// Layout loaded by the previous cycle, compared against the next pick so the same layout
        /// is not loaded twice in a row.
        /// </summary>
        private LayoutModel lastLayout = null;
        /// <summary>
        /// Set for the whole of a cycled load, so a call made while a load is running returns at
        /// once instead of starting a second load.
        /// </summary>
        private bool isLoadingLayout = false;
        /// <summary>
        /// True once LoadRecentList has been requested; a timeout resets it so the next call asks
        /// for the list again.
        /// </summary>
        private bool recentListLoadInitiated = false;
        /// <summary>
        /// Upper bound, in milliseconds, on how long SelectNextRecentLayout waits for the recent
        /// list to hold at least one entry.
        /// </summary>
        private const int TimeoutInMilliseconds = 5000;
        /// <summary>
        /// Completed once the recent list is seen to be non-empty. It is created once and never
        /// replaced, so after it completes every later call passes the wait immediately.
        /// </summary>
        private TaskCompletionSource<bool> recentListLoadedCompletionSource = new TaskCompletionSource<bool>();

        /// <summary>
        /// Both dependencies are kept for the service's lifetime; SelectNextRecentLayout still
        /// reads RecentLayouts through the instance resolved from Locator.
        /// </summary>
        public LayoutService(IShellContentViewModel shellContentViewModel, StageLayoutsViewModel stageLayoutsViewModel)
        {
            _shellContentViewModel = shellContentViewModel;
            _stageLayoutsViewModel = stageLayoutsViewModel;
        }

        /// <summary>
        /// Loads the next entry of RecentLayouts, wrapping at the end. Being async void, callers
        /// cannot await it; the isLoadingLayout flag is what keeps overlapping calls from loading
        /// at the same time.
        /// </summary>
        public async void SelectNextRecentLayout()
        {
            // Reads of RecentLayouts in this method go through this resolved instance, while
            // LoadRecentList is called on the injected one.
            var vm = Locator.Current.GetService<StageLayoutsViewModel>();
            // One token source is shared by the polling task and the timeout delay, so cancelling
            // it on timeout stops both.
            var cancellationTokenSource = new CancellationTokenSource();

            // Runs on the first call, and again after any call that timed out, because the timeout
            // branch clears recentListLoadInitiated.
            if (!recentListLoadInitiated)
            {
                _stageLayoutsViewModel.LoadRecentList();
                recentListLoadInitiated = true;

                // If LoadRecentList has already filled the list by the time it returns, the wait
                // is completed at once and no polling task is started.
                if (vm.RecentLayouts.Count > 0)
                {
                    recentListLoadedCompletionSource.TrySetResult(true);
                }
                else
                {
                    // Otherwise a thread-pool task polls the count every 100 ms until an entry
                    // appears. It is not awaited; the WhenAny below races its completion against
                    // the timeout.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            while (vm.RecentLayouts.Count == 0)
                            {
                                await Task.Delay(100, cancellationTokenSource.Token);
                            }
                            // TrySetResult leaves an already completed source unchanged instead of
                            // throwing.
                            recentListLoadedCompletionSource.TrySetResult(true);
                        }
                        catch (TaskCanceledException)
                        {
                            // Silent timeout, handled by WhenAny returning the delay task first.
                        }
                    }, cancellationTokenSource.Token);
                }
            }

            // If the completion source has already finished, WhenAny returns it immediately;
            // otherwise the 5000 ms delay can win the race.
            var delayTask = Task.Delay(TimeoutInMilliseconds, cancellationTokenSource.Token);
            var awaitTask = recentListLoadedCompletionSource.Task;
            var completedTask = await Task.WhenAny(awaitTask, delayTask);

            // On timeout the poller is cancelled and the initiated flag cleared, so nothing is
            // loaded now and the next call restarts the load of the recent list.
            if (completedTask == delayTask)
            {
                cancellationTokenSource.Cancel();
                recentListLoadInitiated = false;
                return;
            }

            // Checked again because the list can be emptied after the completion source was set,
            // and the modulo below would fail with a count of zero.
            if (vm.RecentLayouts.Count == 0)
            {
                return;
            }

            if (isLoadingLayout)
            {
                return;
            }

            isLoadingLayout = true;
            // Paired with DeQueueIsBusy at the end of this method; both pass this service as the
            // key.
            _shellContentViewModel.QueueIsBusy(this, null, 0.5);

            // The one-second pause runs while the busy state is shown and before the count is
            // read, so the selection uses the list as it is after the pause.
            await Task.Delay(1000);

            int count = vm.RecentLayouts.Count;
            // Wraps around the end of the list: with 4 entries and index 3, (3 + 1) % 4 = 0.
            currentSelectedIndex = (currentSelectedIndex + 1) % count;

            LayoutModel nextLayout = vm.RecentLayouts[currentSelectedIndex];

            // If the pick equals the layout loaded last time, step one further. With a single
            // entry both steps land on index 0, so that layout is loaded again.
            if (lastLayout != null && nextLayout == lastLayout)
            {
                currentSelectedIndex = (currentSelectedIndex + 1) % count;
                nextLayout = vm.RecentLayouts[currentSelectedIndex];
            }

            // skipReoder is true, so LoadLayout neither rewrites the file nor moves the entry
            // inside the list that is being cycled.
            await LoadLayout(nextLayout, true);

            lastLayout = nextLayout;
            isLoadingLayout = false;
            _shellContentViewModel.DeQueueIsBusy(this);
        }

        /// <summary>
        /// Saves the current stage as a new layout. A fresh GUID is used for every call, so saving
        /// twice under one name produces two separate file pairs and two list entries.
        /// </summary>
        public async Task SaveLayout(
            string layoutName,
            FrameworkElement shellView,
            ScatterView scatterView,
            ScatterView webCamScatterView)
        {
            // The stage data folder comes from the shell view model resolved through Locator, not
            // from the injected one.
            string stageDataFolder = await Locator.Current.GetService<IShellContentViewModel>().StageViewModel.GetStageDataFolderAsync();

            // Generate a unique file ID for this save operation
            string fileId = Guid.NewGuid().ToString();

            // Pre-build paths so they're available inside Impersonate
            string rootPath = Path.Combine(stageDataFolder, "stageLayouts");
            // The layout and thumbnail names embed the same fileId, which is what lets
            // ReplaceLayout and LoadLayout later recover it with ExtractFileId.
            string layoutFileName = StageLayoutFileNameHelper.BuildLayoutFileName(layoutName, fileId);
            string thumbFileName = StageLayoutFileNameHelper.BuildThumbnailFileName(layoutName, fileId);
            string thumbPath = Path.Combine(rootPath, thumbFileName);

            // Build LayoutModel before Impersonate so all the params are available
            var model = new LayoutModel
            {
                ScatterItems = new List<ScatterItemModel>(),
                HasThumbnail = true,
                ThumbnailPath = thumbPath,
                Name = layoutName,
                LastOpened = DateTime.Now
            };

            // Every device read, snapshot and file write below runs inside Workspace.Impersonate;
            // the save completes only when this delegate does.
            await Fennedor.Helpers.IO.Workspace.Impersonate(async () =>
            {
                // Save camera background state before workspace items
                var pitchCamVm = Locator.Current.GetService<PitchCameraBackgroundViewModel>();
                // Zoom state is recorded only for the two webcam background types with a live
                // connection. Every other case stores the neutral scale 1.0 and the centre point
                // (0.5, 0.5) and marks the camera background as inactive.
                if (pitchCamVm.BackgroundType == PitchCameraBackgroundType.PitchWebCam ||
                    pitchCamVm.BackgroundType == PitchCameraBackgroundType.BackgroundWebCam)
                {
                    if (pitchCamVm.WebcamConnection != null)
                    {
                        model.CameraBGActive = true;
                        model.CameraBGZoomScale = pitchCamVm.ZoomScale;
                        model.CameraBGZoomCenter = pitchCamVm.ZoomCenterNormalized;
                        // Besides copying the zoom into the model, the current zoom is also stored
                        // through SaveZoomSettings for this connection.
                        pitchCamVm.SaveZoomSettings(pitchCamVm.WebcamConnection);
                    }
                    else
                    {
                        model.CameraBGActive = false;
                        model.CameraBGZoomScale = 1.0;
                        model.CameraBGZoomCenter = new Point(0.5, 0.5);
                    }
                }
                else
                {
                    model.CameraBGActive = false;
                    model.CameraBGZoomScale = 1.0;
                    model.CameraBGZoomCenter = new Point(0.5, 0.5);
                }

                // Save both sets of items before screenshot
                await SaveScatterItems(webCamScatterView, model, true);
                // Webcam items are collected first, so in ScatterItems they always come before the
                // media items; both calls mute the live feeds they meet.
                await SaveScatterItems(scatterView, model, false);

                // Create a thumbnail of the scatterview layout
                Directory.CreateDirectory(rootPath);
                // The snapshot is taken after SaveScatterItems has muted the live feeds, and the
                // directory is created first because the PNG write needs it.
                BitmapSource image = await ImageHelper.TakeSnapshot(shellView);
                await ImageHelper.SaveAsPngAsync(image, thumbPath);

                string layoutPath = Path.Combine(rootPath, layoutFileName);
                // FileName is set only now, after the thumbnail exists, and it holds the absolute
                // path.
                model.FileName = layoutPath;

                // Convert absolute paths to workspace-relative paths before saving
                var workspaceRoot = GetWorkspaceRoot();
                // With no workspace root (no presentation path and no storage folder), the file is
                // written with absolute paths.
                if (!string.IsNullOrEmpty(workspaceRoot))
                {
                    LayoutModel.ConvertToRelativePaths(model, workspaceRoot);
                }

                // Unlike ReplaceLayout, the returned result is not checked here; the model is
                // added to RecentLayouts either way.
                await _stageLayoutsViewModel.SaveLayoutToRecentFolderAsync(layoutPath, model);

                // Restore absolute paths for in-memory use
                if (!string.IsNullOrEmpty(workspaceRoot))
                {
                    // Switching back keeps the in-memory model, which is about to join
                    // RecentLayouts, on absolute paths that loading can use directly.
                    LayoutModel.ConvertToAbsolutePaths(model, workspaceRoot);
                }

                // Insert at the correct alphabetical position (ObservableCollection has no AddSorted)
                string newName = model.Name ?? string.Empty;
                // The new entry goes before the first existing name that compares equal or
                // greater, ignoring case. With "alpha" and "Delta" present, "beta" gets index 1;
                // an empty list gives 0, and a name greater than all gives Count.
                int insertIdx = 0;
                for (int i = 0; i < _stageLayoutsViewModel.RecentLayouts.Count; i++)
                {
                    string existingName = _stageLayoutsViewModel.RecentLayouts[i].Name ?? string.Empty;
                    if (string.Compare(newName, existingName, StringComparison.CurrentCultureIgnoreCase) <= 0)
                    {
                        insertIdx = i;
                        break;
                    }
                    insertIdx = i + 1;
                }
                // The insert happens even if an entry with the same name is already present; ties
                // go in front of it.
                _stageLayoutsViewModel.RecentLayouts.Insert(insertIdx, model);

                // Half-second pause between the save and unmuting the feeds.
                await Task.Delay(500);

                // Unmute any muted webcams
                foreach (var child in webCamScatterView.MainCanvas.Children)
                {
                    if (child is ScatterViewItem item)
                    {
                        // Every muted webcam in the webcam view is unmuted, including any that
                        // were muted before the save began, because SaveScatterItems does not
                        // record which feeds it muted.
                        if (item.MIVM is WebcamConnectionViewModel webcamVM && webcamVM.VideoMuted)
                        {
                            webcamVM.ToggleVideoMute();
                        }
                    }
                }

                // Unmute any non-BG mode capture desks
                foreach (var child in scatterView.MainCanvas.Children)
                {
                    if (child is ScatterViewItem item)
                    {
                        // In the media view only capture devices are unmuted, which matches the
                        // only webcam items SaveScatterItems mutes there.
                        if (item.MIVM is WebcamConnectionViewModel webcamVM && webcamVM.IsCaptureDevice && webcamVM.VideoMuted)
                        {
                            webcamVM.ToggleVideoMute();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Overwrites an existing layout with the current stage state, mutating the given model in
        /// place and keeping its file ID so the same file pair is rewritten; a null model does
        /// nothing.
        /// </summary>
        public async Task ReplaceLayout(LayoutModel layoutModel)
        {
            if (layoutModel == null)
            {
                return;
            }

            // The shell and both scatter views are found the same way GetMediaScatterView and
            // GetWebCamScatterView do; each result is null if no element matches or the match is
            // not a ScatterView.
            var shellView = LibraryView3.Instance.GetVisualAncestor<UserControl>("ShellCV");
            var scatterView = VisualUtility.FindChild(shellView, "PART_ScatterView") as ScatterView;
            var webCamScatterView = VisualUtility.FindChild(shellView, "PART_ScatterView_WebCams") as ScatterView;
            string rootPath = Path.Combine(await Locator.Current.GetService<IShellContentViewModel>().StageViewModel.GetStageDataFolderAsync(), "stageLayouts");

            await Fennedor.Helpers.IO.Workspace.Impersonate(async () =>
            {
                // Creates the folder before anything is written into it; an existing folder is
                // left as it is.
                Directory.CreateDirectory(rootPath);

                // Preserve the unique file ID from existing paths if available, otherwise generate a new one
                string fileId = StageLayoutFileNameHelper.ExtractFileId(layoutModel.FileName)
                             ?? StageLayoutFileNameHelper.ExtractFileId(layoutModel.ThumbnailPath)
                             ?? Guid.NewGuid().ToString();

                // File names are rebuilt from the current Name, so a renamed layout gets new names
                // that share the old ID.
                string layoutPath = Path.Combine(rootPath, StageLayoutFileNameHelper.BuildLayoutFileName(layoutModel.Name, fileId));
                string thumbPath = Path.Combine(rootPath, StageLayoutFileNameHelper.BuildThumbnailFileName(layoutModel.Name, fileId));

                layoutModel.FileName = layoutPath;
                layoutModel.ThumbnailPath = thumbPath;
                layoutModel.HasThumbnail = true;
                layoutModel.LastOpened = DateTime.Now;
                // The old item list is replaced rather than appended to, because SaveScatterItems
                // only adds to ScatterItems.
                layoutModel.ScatterItems = new List<ScatterItemModel>();

                // Save pitch camera background zoom state (webcam mode only)
                var pitchCamVm = Locator.Current.GetService<PitchCameraBackgroundViewModel>();
                // Same camera background rule as SaveLayout: a live webcam background keeps its
                // zoom; anything else stores scale 1.0 at the centre (0.5, 0.5).
                if (pitchCamVm.BackgroundType == PitchCameraBackgroundType.PitchWebCam ||
                    pitchCamVm.BackgroundType == PitchCameraBackgroundType.BackgroundWebCam)
                {
                    if (pitchCamVm.WebcamConnection != null)
                    {
                        layoutModel.CameraBGActive = true;
                        layoutModel.CameraBGZoomScale = pitchCamVm.ZoomScale;
                        layoutModel.CameraBGZoomCenter = pitchCamVm.ZoomCenterNormalized;
                        pitchCamVm.SaveZoomSettings(pitchCamVm.WebcamConnection);
                    }
                    else
                    {
                        layoutModel.CameraBGActive = false;
                        layoutModel.CameraBGZoomScale = 1.0;
                        layoutModel.CameraBGZoomCenter = new Point(0.5, 0.5);
                    }
                }
                else
                {
                    layoutModel.CameraBGActive = false;
                    layoutModel.CameraBGZoomScale = 1.0;
                    layoutModel.CameraBGZoomCenter = new Point(0.5, 0.5);
                }

                // Webcam view first, then media view, giving the same item order as SaveLayout.
                await SaveScatterItems(webCamScatterView, layoutModel, true);
                await SaveScatterItems(scatterView, layoutModel, false);

                BitmapSource image = await ImageHelper.TakeSnapshot(shellView);
                // The thumbnail is written to the same path as before, replacing the old image
                // when the ID was preserved.
                await ImageHelper.SaveAsPngAsync(image, thumbPath);

                // Convert absolute paths to workspace-relative paths before saving
                var workspaceRoot = GetWorkspaceRoot();
                if (!string.IsNullOrEmpty(workspaceRoot))
                {
                    LayoutModel.ConvertToRelativePaths(layoutModel, workspaceRoot);
                }

                // Here the result gates the list update: if the write reports failure,
                // RecentLayouts is left untouched.
                bool wasSaved = await _stageLayoutsViewModel.SaveLayoutToRecentFolderAsync(layoutPath, layoutModel);

                // Restore absolute paths for in-memory use
                if (!string.IsNullOrEmpty(workspaceRoot))
                {
                    LayoutModel.ConvertToAbsolutePaths(layoutModel, workspaceRoot);
                }

                if (wasSaved)
                {
                    // Update in-place (swap object without disturbing alphabetical order)
                    var existing = _stageLayoutsViewModel.RecentLayouts.FirstOrDefault(l => l.FileName == layoutModel.FileName);
                    if (existing != null)
                    {
                        _stageLayoutsViewModel.RecentLayouts.Remove(existing);
                    }
                    string newName = layoutModel.Name ?? string.Empty;
                    // Same ordered-insert rule as SaveLayout: it goes in front of the first name
                    // that compares equal or greater, ignoring case.
                    int insertIdx = 0;
                    for (int i = 0; i < _stageLayoutsViewModel.RecentLayouts.Count; i++)
                    {
                        string existingName = _stageLayoutsViewModel.RecentLayouts[i].Name ?? string.Empty;
                        if (string.Compare(newName, existingName, StringComparison.CurrentCultureIgnoreCase) <= 0)
                        {
                            insertIdx = i;
                            break;
                        }
                        insertIdx = i + 1;
                    }
                    _stageLayoutsViewModel.RecentLayouts.Insert(insertIdx, layoutModel);
                }

                // Same pause and unmute sequence as SaveLayout, with the same rule about which
                // feeds get unmuted.
                await Task.Delay(500);

                // Unmute any muted webcams
                foreach (var child in webCamScatterView.MainCanvas.Children)
                {
                    if (child is ScatterViewItem item)
                    {
                        if (item.MIVM is WebcamConnectionViewModel webcamVM && webcamVM.VideoMuted)
                        {
                            webcamVM.ToggleVideoMute();
                        }
                    }
                }

                // Unmute any non-BG mode capture desks
                foreach (var child in scatterView.MainCanvas.Children)
                {
                    if (child is ScatterViewItem item)
                    {
                        if (item.MIVM is WebcamConnectionViewModel webcamVM && webcamVM.IsCaptureDevice && webcamVM.VideoMuted)
                        {
                            webcamVM.ToggleVideoMute();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Stops the pitch camera background through its StopCommand; it does nothing when the view
        /// model or the command is not available.
        /// </summary>
        private async Task ClearBackgroundCamera()
        {
            var backgroundCamVm = Locator.Current.GetService<PitchCameraBackgroundViewModel>();
            if (backgroundCamVm != null && backgroundCamVm.StopCommand != null)
            {
                // Awaiting the observable returned by Execute waits until the command finishes.
                await backgroundCamVm.StopCommand.Execute();
            }
        }

        /// <summary>
        /// Replaces everything on the stage with the items of the given layout, then, unless
        /// skipReoder is true, rewrites the layout file and moves it to its sorted place in
        /// RecentLayouts.
        /// </summary>
        public async Task LoadLayout(LayoutModel layoutModel, bool skipReoder = false)
        {
            if (layoutModel == null)
            {
                return;
            }

            // Execute external actions (WallSku only) in background
            if (AppInfo.Instance.IsWallSku)
            {
                // External actions run in a task that is not awaited, so loading does not wait for
                // them. Failures are reported through message boxes, not to the caller.
                if (layoutModel.ExternalActions?.Count > 0)
                {
                    _ = Task.Run(() => ExecuteExternalActionsAsync(layoutModel.ExternalActions, layoutModel.Name));
                }
            }

            var mediaScatterView = GetMediaScatterView();
            var webCamScatterView = GetWebCamScatterView();

            // Stopping the background camera starts first and is awaited only after both views are
            // cleared, so the two steps overlap.
            var clearBGTask = ClearBackgroundCamera();

            ClearScatterView(mediaScatterView);
            ClearScatterView(webCamScatterView);

            await clearBGTask;

            // A layout with no item list leaves the stage empty and skips the LastOpened update
            // and the re-save.
            if (layoutModel.ScatterItems == null)
            {
                return;
            }

            // Restore camera background zoom state (before items, so it renders first as background).
            // CameraBGActive is informational — the actual camera open is driven by the scatter item from the layout.
            if (layoutModel.CameraBGActive)
            {
                // Only the zoom is restored here; if the view model is not registered, this step
                // is skipped.
                var pitchCamVm = Locator.Current.GetService<PitchCameraBackgroundViewModel>();
                if (pitchCamVm != null)
                {
                    pitchCamVm.RestoreWorkspaceZoom(layoutModel.CameraBGZoomScale, layoutModel.CameraBGZoomCenter);
                }
            }

            // Each item goes to the factory for its MediaType. Webcams go onto the webcam view and
            // everything else onto the media view; an item whose view model or target view is null
            // is skipped silently.
            foreach (var item in layoutModel.ScatterItems)
            {
                switch (item.MediaType)
                {
                    case LayoutModel.MediaType.WebCam:
                        {
                            var viewModel = StageLayoutContentFactory.CreateWebcamViewModel(item);
                            if (viewModel != null)
                            {
                                // LoadedFromLayouts is set before the item is added to a view.
                                viewModel.LoadedFromLayouts = true;
                                // A pending cast contract is set only when the item was being cast
                                // and has a stored contract.
                                if (item.IsBeingCast && !string.IsNullOrEmpty(item.CastScreenContract))
                                    viewModel.PendingCastScreenContract = item.CastScreenContract;
                                if (webCamScatterView != null)
                                {
                                    ScatterViewHelper.AddScatterItemToScatterView(item.Position, webCamScatterView, viewModel);
                                }
                            }
                            break;
                        }
                    case LayoutModel.MediaType.Capture:
                        {
                            var viewModel = StageLayoutContentFactory.CreateAVCaptureViewModel(item);
                            if (viewModel != null)
                            {
                                viewModel.LoadedFromLayouts = true;
                                if (item.IsBeingCast && !string.IsNullOrEmpty(item.CastScreenContract))
                                    viewModel.PendingCastScreenContract = item.CastScreenContract;
                                if (mediaScatterView != null)
                                {
                                    ScatterViewHelper.AddScatterItemToScatterView(item.Position, mediaScatterView, viewModel);
                                }
                            }
                            break;
                        }
                    // The three screen mirror kinds share one factory, which receives the full
                    // item, including the stored MediaPath and DeviceName.
                    case LayoutModel.MediaType.ScreenMirrorD3D:
                    case LayoutModel.MediaType.ScreenMirrorMS:
                    case LayoutModel.MediaType.ScreenMirrorDD:
                        {
                            var viewModel = StageLayoutContentFactory.CreateScreenMirrorViewModel(item);
                            if (viewModel != null)
                            {
                                viewModel.LoadedFromLayouts = true;
                                if (item.IsBeingCast && !string.IsNullOrEmpty(item.CastScreenContract))
                                    viewModel.PendingCastScreenContract = item.CastScreenContract;
                                if (mediaScatterView != null)
                                {
                                    ScatterViewHelper.AddScatterItemToScatterView(item.Position, mediaScatterView, viewModel);
                                }
                            }
                            break;
                        }

                    // Images and every other type not listed above go through the general media
                    // factory.
                    default:
                        {
                            var viewModel = StageLayoutContentFactory.CreateMediaViewModel(item);
                            if (viewModel != null)
                            {
                                viewModel.LoadedFromLayouts = true;
                                if (item.IsBeingCast && !string.IsNullOrEmpty(item.CastScreenContract))
                                    viewModel.PendingCastScreenContract = item.CastScreenContract;
                                if (mediaScatterView != null)
                                {
                                    ScatterViewHelper.AddScatterItemToScatterView(item.Position, mediaScatterView, viewModel);
                                }
                            }
                            break;
                        }
                }
            }

            // Stamped in memory even when skipReoder is true; only the re-save path writes it to
            // disk.
            layoutModel.LastOpened = DateTime.Now;

            if (!skipReoder)
            {
                // Resolve paths for re-saving
                string stageDataFolder = await Locator.Current.GetService<IShellContentViewModel>().StageViewModel.GetStageDataFolderAsync();
                string rootPath = Path.Combine(stageDataFolder, "stageLayouts");
                // Paths are rebuilt from Name and the recovered ID exactly as in ReplaceLayout. A
                // layout whose paths yield no ID gets a new GUID and so a new file pair.
                string fileId = StageLayoutFileNameHelper.ExtractFileId(layoutModel.FileName)
                             ?? StageLayoutFileNameHelper.ExtractFileId(layoutModel.ThumbnailPath)
                             ?? Guid.NewGuid().ToString();
                layoutModel.FileName = Path.Combine(rootPath, StageLayoutFileNameHelper.BuildLayoutFileName(layoutModel.Name, fileId));
                layoutModel.ThumbnailPath = Path.Combine(rootPath, StageLayoutFileNameHelper.BuildThumbnailFileName(layoutModel.Name, fileId));

                // Convert absolute paths to workspace-relative paths before saving
                var workspaceRoot = GetWorkspaceRoot();
                if (!string.IsNullOrEmpty(workspaceRoot))
                {
                    LayoutModel.ConvertToRelativePaths(layoutModel, workspaceRoot);
                }

                // Same write sequence as ReplaceLayout: the file is written with relative paths,
                // the model goes back to absolute paths, and the list is updated only if the write
                // succeeded.
                bool wasSaved = await _stageLayoutsViewModel.SaveLayoutToRecentFolderAsync(layoutModel.FileName, layoutModel);

                // Restore absolute paths for in-memory use
                if (!string.IsNullOrEmpty(workspaceRoot))
                {
                    LayoutModel.ConvertToAbsolutePaths(layoutModel, workspaceRoot);
                }

                if (wasSaved)
                {
                    // Update in-place (swap object without disturbing alphabetical order)
                    var existing = _stageLayoutsViewModel.RecentLayouts.FirstOrDefault(l => l.FileName == layoutModel.FileName);
                    if (existing != null)
                    {
                        _stageLayoutsViewModel.RecentLayouts.Remove(existing);
                    }
                    string newName = layoutModel.Name ?? string.Empty;
                    int insertIdx = 0;
                    for (int i = 0; i < _stageLayoutsViewModel.RecentLayouts.Count; i++)
                    {
                        string existingName = _stageLayoutsViewModel.RecentLayouts[i].Name ?? string.Empty;
                        if (string.Compare(newName, existingName, StringComparison.CurrentCultureIgnoreCase) <= 0)
                        {
                            insertIdx = i;
                            break;
                        }
                        insertIdx = i + 1;
                    }
                    _stageLayoutsViewModel.RecentLayouts.Insert(insertIdx, layoutModel);
                }
            }

            // Half-second pause at the end of every load that reaches this point;
            // SelectNextRecentLayout waits for it before clearing its busy state.
            await Task.Delay(500);
        }

        /// <summary>
        /// Appends one ScatterItemModel for each ScatterViewItem on the view's canvas, in canvas
        /// order, and never clears model.ScatterItems, so callers pass an empty list. The type
        /// starts as WebCam for the webcam view and Image otherwise, and the view model's type then
        /// refines it.
        /// </summary>
        private async Task SaveScatterItems(ScatterView scatterView, LayoutModel model, bool isWebCam)
        {
            foreach (var child in scatterView.MainCanvas.Children)
            {
                if (child is ScatterViewItem scatterViewItem)
                {
                    var isHyperLinkMedia = false;
                    if (scatterViewItem.MIVM is MediaItemViewModel mediaItemViewModel)
                    {
                        // Only MediaItemViewModel carries the hyperlink flag; for other view
                        // models it stays false.
                        isHyperLinkMedia = mediaItemViewModel.IsHyperLinkMedia;
                    }

                    // Position comes from PositionX and PositionY, and scale from ScaleX alone.
                    var scatterItem = new ScatterItemModel
                    {
                        MediaType = isWebCam ? LayoutModel.MediaType.WebCam : LayoutModel.MediaType.Image,
                        Position = new Point(scatterViewItem.PositionX, scatterViewItem.PositionY),
                        Scale = scatterViewItem.ScaleX,
                        Rotation = scatterViewItem.Rotation,
                        ZIndex = scatterViewItem.MIVM.ZIndex
                    };

                    // Capture devices become Capture items that are never in background mode.
                    // Other webcams keep the starting type, so on the media view a plain webcam
                    // stays Image with no MediaPath and the final filter drops it.
                    if (scatterViewItem.MIVM is WebcamConnectionViewModel webcamVM)
                    {
                        if (webcamVM.IsCaptureDevice)
                        {
                            scatterItem.MediaType = LayoutModel.MediaType.Capture;
                            scatterItem.DeviceMoniker = webcamVM.VideoMoniker;
                            scatterItem.DeviceName = webcamVM.Video.Name;
                            scatterItem.CamInBGMode = false;
                            // Every live feed found is muted; SaveLayout and ReplaceLayout unmute
                            // them after the snapshot.
                            if (!webcamVM.VideoMuted)
                            {
                                webcamVM.ToggleVideoMute();
                            }
                        }
                        else
                        {
                            scatterItem.DeviceMoniker = webcamVM.VideoMoniker;
                            scatterItem.DeviceName = webcamVM.Video.Name;
                            scatterItem.CamInBGMode = webcamVM.IsBgCamMode;
                            scatterItem.ZoomScale = webcamVM.ZoomScale;
                            scatterItem.ZoomCenterX = webcamVM.ZoomCenterX;
                            scatterItem.ZoomCenterY = webcamVM.ZoomCenterY;
                            if (!webcamVM.VideoMuted)
                            {
                                webcamVM.ToggleVideoMute();
                            }
                        }
                    }
                    else if (scatterViewItem.MIVM is ScreenMirrorConnectionViewModel screenMirrorVM)
                    {
                        // Each mirror connection kind maps to its own MediaType and stores the
                        // connection ID in MediaPath. An unknown kind is logged, and continue
                        // skips the item entirely.
                        switch (screenMirrorVM.ConnectionType)
                        {
                            case ScreenMirrorConnectionType.Direct3D:
                                scatterItem.MediaType = LayoutModel.MediaType.ScreenMirrorD3D;
                                scatterItem.MediaPath = screenMirrorVM.ConnectionId;
                                scatterItem.DeviceName = screenMirrorVM.ConnectionName;
                                break;
                            case ScreenMirrorConnectionType.MSMediaFoundation:
                                scatterItem.MediaType = LayoutModel.MediaType.ScreenMirrorMS;
                                scatterItem.MediaPath = screenMirrorVM.ConnectionId;
                                scatterItem.DeviceName = screenMirrorVM.ConnectionName;
                                break;
                            case ScreenMirrorConnectionType.DXGIDesktopDuplication:
                                scatterItem.MediaType = LayoutModel.MediaType.ScreenMirrorDD;
                                scatterItem.MediaPath = screenMirrorVM.ConnectionId;
                                scatterItem.DeviceName = screenMirrorVM.ConnectionName;
                                break;
                            default:
                                LogHost.Default.Error($"Unknown ScreenMirrorConnection: {screenMirrorVM.ConnectionType}");
                                continue;
                        }
                    }
                    else
                    {
                        // MediaPath is absolute at this point; callers convert it to a
                        // workspace-relative path only for the file write.
                        scatterItem.MediaPath = scatterViewItem.MIVM?.AbsolutePath;
                        scatterItem.IsHyperLinkMedia = isHyperLinkMedia;
                    }

                    // The checks below are independent of the branches above, so each adds its own
                    // extra state to the item.
                    if (scatterViewItem.MIVM is DocumentViewModel documentVM)
                    {
                        scatterItem.CurrentPage = documentVM.CurrentPage;
                    }

                    if (scatterViewItem.MIVM is VideoItemViewModel videoVM)
                    {
                        scatterItem.VideoTimeStamp = videoVM.CurrentVideoTimeStamp;
                        // The player status is stored as the enum's integer value.
                        scatterItem.VideoPlayerStatus = (int)videoVM.MediaPlayerStatus;
                        scatterItem.VideoVolume = videoVM.Volume;
                        scatterItem.VideoMuted = videoVM.IsMuted;
                        scatterItem.VideoLoop = videoVM.Loop;
                    }

                    if (scatterViewItem.MIVM is WebViewModel webViewModel)
                    {
                        scatterItem.BrowserCurrentUrl = webViewModel.Address;
                    }

                    if (scatterViewItem.MIVM is SpreadsheetViewModel spreadsheetViewModel)
                    {
                        scatterItem.SpreadsheetActiveSheetIndex = spreadsheetViewModel.ActiveSheetIndex;
                        // The spreadsheet state is stored only when the snapshot is not null;
                        // otherwise the property keeps its default.
                        var workbookState = spreadsheetViewModel.GetWorkbookStateSnapshot();
                        if (workbookState != null)
                        {
                            scatterItem.SpreadsheetWorkbookState = workbookState;
                        }
                    }

                    // Every item with a view model gets the view model's zoom values; for webcams
                    // this writes the zoom fields a second time.
                    if (scatterViewItem.MIVM != null)
                    {
                        scatterItem.ZoomScale = scatterViewItem.MIVM.ZoomScale;
                        scatterItem.ZoomCenterX = scatterViewItem.MIVM.ZoomCenterX;
                        scatterItem.ZoomCenterY = scatterViewItem.MIVM.ZoomCenterY;
                    }

                    // Cast state is copied for every kind of item; LoadLayout uses the contract
                    // only when IsBeingCast is true.
                    scatterItem.IsBeingCast = scatterViewItem.IsBeingCast;
                    scatterItem.CastScreenContract = scatterViewItem.LastScreenCastContract;

                    // Keeps every item except an Image without a MediaPath, for example a plain
                    // file item whose view model is null.
                    if (scatterItem.MediaType != LayoutModel.MediaType.Image || !string.IsNullOrEmpty(scatterItem.MediaPath))
                    {
                        model.ScatterItems.Add(scatterItem);
                    }
                }
            }

        }

        /// <summary>
        /// Calls Remove on every ScatterViewItem; a null view or canvas does nothing.
        /// </summary>
        private void ClearScatterView(ScatterView scatterView)
        {
            if (scatterView == null || scatterView.MainCanvas == null)
            {
                return;
            }

            foreach (var child in scatterView.MainCanvas.Children)
            {
                if (child is ScatterViewItem scatterViewItem)
                {
                    scatterViewItem.Remove();
                }
            }
        }

        /// <summary>
        /// Finds the "ShellCV" UserControl above LibraryView3.Instance, then its child named
        /// "PART_ScatterView"; the result is null if nothing matches or the match is not a
        /// ScatterView.
        /// </summary>
        private ScatterView GetMediaScatterView()
        {
            var shellView = LibraryView3.Instance.GetVisualAncestor<UserControl>("ShellCV");
            var scatterView = VisualUtility.FindChild(shellView, "PART_ScatterView") as ScatterView;
            return scatterView;
        }

        /// <summary>
        /// Same lookup as GetMediaScatterView, for the child named "PART_ScatterView_WebCams".
        /// </summary>
        private ScatterView GetWebCamScatterView()
        {
            var shellView = LibraryView3.Instance.GetVisualAncestor<UserControl>("ShellCV");
            var scatterView = VisualUtility.FindChild(shellView, "PART_ScatterView_WebCams") as ScatterView;
            return scatterView;
        }

        /// <summary>
        /// Returns the first root project path of the current presentation, otherwise the absolute
        /// path of the first library folder marked as scribble or stage storage. When it returns
        /// null, the callers write absolute paths unchanged.
        /// </summary>
        private static string GetWorkspaceRoot()
        {
            // Check CurrentPresentation first
            if (AppInfo.Instance.CurrentPresentation?.RootProjectPaths != null &&
                AppInfo.Instance.CurrentPresentation.RootProjectPaths.Count > 0)
            {
                return AppInfo.Instance.CurrentPresentation.RootProjectPaths[0];
            }

            // Fall back to present folder(s) in library
            var libraryVM = Locator.Current.GetService<LibraryViewModel>();
            if (libraryVM != null)
            {
                var presentFolder = libraryVM.Folders.FirstOrDefault(f => (f.IsScribbleStorageFolder || f.IsStageStorageFolder));
                if (presentFolder != null)
                {
                    return presentFolder.AbsolutePath;
                }
            }

            return null;
        }

        /// <summary>
        /// One static client is shared by every web API action of every layout.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Actions run one after another in list order. Any exception is shown for that action and
        /// the loop moves on; types other than Executable and WebApi are ignored.
        /// </summary>
        private static async Task ExecuteExternalActionsAsync(List<LayoutExternalAction> actions, string layoutName)
        {
            foreach (var action in actions)
            {
                try
                {
                    switch (action.Type)
                    {
                        case LayoutExternalAction.ExternalActionType.Executable:
                            await ExecuteExeActionAsync(action, layoutName);
                            break;
                        case LayoutExternalAction.ExternalActionType.WebApi:
                            await ExecuteWebApiActionAsync(action, layoutName);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    ShowExternalActionError(action, layoutName, ex.Message);
                }
            }
        }

        /// <summary>
        /// Checks the path, then that the file exists, then that a process was returned; each
        /// failure shows a message and ends the action.
        /// </summary>
        private static async Task ExecuteExeActionAsync(LayoutExternalAction action, string layoutName)
        {
            if (string.IsNullOrWhiteSpace(action.ExePath))
            {
                ShowExternalActionError(action, layoutName, "Executable path is empty.");
                return;
            }

            if (!File.Exists(action.ExePath))
            {
                ShowExternalActionError(action, layoutName,
                    $"Executable not found: {action.ExePath}");
                return;
            }

            // With UseShellExecute set, the operating system launches the file; null arguments
            // become an empty string.
            var startInfo = new ProcessStartInfo
            {
                FileName = action.ExePath,
                Arguments = action.Arguments ?? string.Empty,
                UseShellExecute = true
            };

            var process = Process.Start(startInfo);
            if (process == null)
            {
                ShowExternalActionError(action, layoutName, "Failed to start process.");
                return;
            }

            if (action.WaitForExit)
            {
                // A WaitTimeoutMs of zero or less means 30000 ms. The blocking wait runs on a
                // thread-pool thread, and on timeout the process keeps running while only a
                // message is shown.
                int timeout = action.WaitTimeoutMs > 0 ? action.WaitTimeoutMs : 30000;
                bool exited = await Task.Run(() => process.WaitForExit(timeout));
                if (!exited)
                {
                    ShowExternalActionError(action, layoutName,
                        $"Process did not exit within {timeout}ms timeout.");
                }
            }
        }

        private static async Task ExecuteWebApiActionAsync(LayoutExternalAction action, string layoutName)
        {
            if (string.IsNullOrWhiteSpace(action.Url))
            {
                ShowExternalActionError(action, layoutName, "API URL is empty.");
                return;
            }

            // A null method means GET; the HttpMethod constructor throws on an invalid token, and
            // that exception reaches the catch in ExecuteExternalActionsAsync.
            var request = new HttpRequestMessage(
                new HttpMethod(action.HttpMethod ?? "GET"),
                action.Url);

            if (action.Headers != null)
            {
                foreach (var header in action.Headers)
                {
                    // TryAddWithoutValidation skips values it cannot place on request headers,
                    // such as content headers, without throwing.
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            // A body is attached only for POST, PUT or PATCH, matched ignoring case, and is always
            // sent as UTF-8 "application/json"; with a null method no body is sent.
            if (!string.IsNullOrEmpty(action.Body) &&
                (action.HttpMethod?.Equals("POST", StringComparison.OrdinalIgnoreCase) == true ||
                 action.HttpMethod?.Equals("PUT", StringComparison.OrdinalIgnoreCase) == true ||
                 action.HttpMethod?.Equals("PATCH", StringComparison.OrdinalIgnoreCase) == true))
            {
                request.Content = new StringContent(action.Body, Encoding.UTF8, "application/json");
            }

            // A TimeoutSeconds of zero or less means 10 seconds; when it expires, the send is
            // cancelled and the exception is shown by the caller's catch.
            using (var cts = new CancellationTokenSource(
                TimeSpan.FromSeconds(action.TimeoutSeconds > 0 ? action.TimeoutSeconds : 10)))
            {
                var response = await _httpClient.SendAsync(request, cts.Token);
                // The response body is read every time but used only in the error text for a
                // non-success status.
                var responseBody = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    ShowExternalActionError(action, layoutName,
                        $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}\n{responseBody}");
                }
            }
        }

        /// <summary>
        /// Builds a message naming the layout, the action and the error, then posts it to the UI
        /// thread without awaiting it; nothing is shown if no message box service is registered.
        /// </summary>
        private static void ShowExternalActionError(LayoutExternalAction action, string layoutName, string errorMessage)
        {
            // Every type other than Executable is described with its HTTP method and URL.
            string actionDesc = action.Type == LayoutExternalAction.ExternalActionType.Executable
                ? $"Executable: {action.ExePath}"
                : $"WebApi: {action.HttpMethod} {action.Url}";

            string fullMessage = $"Layout: {layoutName}\n{actionDesc}\n\nError: {errorMessage}";

            _ = Fennedor.Helpers.UIThreadHelper.RunAsync(async () =>
            {
                var messageBoxService = Locator.Current.GetService<Fennedor.Services.IStandardMessageBoxService>();
                if (messageBoxService != null)
                {
                    await messageBoxService.ShowMessageBoxAsync(
                        fullMessage,
                        "External Action Failed",
                        Fennedor.Services.StandardMessageBoxButton.OK,
                        Fennedor.Services.StandardMessageBoxImage.Error);
                }
            });
        }
    }
}
