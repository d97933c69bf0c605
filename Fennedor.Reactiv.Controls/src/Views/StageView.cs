/*
 * Tracks physical TUIO pucks on the stage and keeps their content, a shared busy spinner and the
 * loaded TUIO workspace in step with each other. Pucks live in a dictionary keyed by their TUIO
 * id. A removal waits for a short grace period and can still be cancelled during it. Rotation
 * events for a puck are merged so that only the newest one is waiting, and a single loop applies
 * them one at a time behind that puck's load gate. Any work that shows the spinner goes through a
 * reference count, so overlapping operations share one busy entry on the shell view model, and a
 * watchdog clears it once it has been up for 5 s. When the stage's metadata folder or workspace
 * root differs from what MediaLookupService has loaded, the file is reloaded, active pucks get
 * their content again, and automation content and the automation bridge are torn down and rebuilt
 * under their own gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ReactiveUI;
using Splat;
using TuioNet.Demo;
using TuioNet.Tuio11;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services;
using UserControl = System.Windows.Controls.UserControl;

namespace Fennedor.Reactiv.Views
{
    public partial class StageView : UserControl, IWorkArea, IViewFor<StageViewModel>, IDisposable
    {
        #region Fields
        private bool disposed = false;
        /// <summary>
        /// Holds the constructor's ViewModel and activation subscriptions.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        private CompositeDisposable vmdisposables = new CompositeDisposable();
        private ScaleTransform scale;
        private Point[] toolbarPositionArray = new Point[2];
        private int[] toolbarTimeArray = new int[2];
        private Point[] toolbarArray = new Point[2];
        private SemaphoreSlim updateBGLock = new SemaphoreSlim(1);
        private LibraryView3 _LibraryView;


        private TouchHoldService touchHoldService;
        private const double MOUSEINACTIVTYELAPSED = 3000; // 1000 = 1 sec
        private System.Windows.Threading.DispatcherTimer mouseInactivityTimer;
        private const double INACTIVTYELAPSED = 10000; // 1000 = 1 sec
        private const Int32 DOUBLETAP_TIMER_DELAY = 300; //in milliseconds
        private System.Windows.Threading.DispatcherTimer inactivityTimer;
        private System.Windows.Threading.DispatcherTimer doubleTapCheckTimer;
        private MouseState mState;
        private const double TAP_DELAY = 230;
        private Window applicationWindow;
        private MultitouchInkCanvas itemCanvas;
        private IDialogHostService dialogHostService;
        private bool justHeldToScreenCast = false;
        private CancellationTokenSource touchHoldCancelationToken;
        private bool isPointerDown = false;
        private const int TuioZStride = 100;
        private const int TuioZBaseOffset = 1;
        /// <summary>
        /// A puck removal waits this many milliseconds; cancelling its pending token before then
        /// keeps the puck on stage.
        /// </summary>
        private const int TuioRemovalGracePeriodMs = 350;

        private MilaFen.Core.Hosting.AutomationHttpServer _automationServer;
        private string _automationConfigPath;
        private string _tuioStageMetaFolder;
        private string _tuioStageLayoutsFolder;
        private string _tuioWorkspaceRoot;
        /// <summary>
        /// Allows only one workspace check-and-reload at a time, so bursts of events cannot run
        /// reloads side by side.
        /// </summary>
        private readonly SemaphoreSlim _tuioWorkspaceReloadGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards automation state changes; callers wait at most AutomationGateTimeoutMs through
        /// TryWaitAutomationGateAsync.
        /// </summary>
        private readonly SemaphoreSlim _automationGate = new SemaphoreSlim(1, 1);
        private ScatterView _webcamScatterView;
        private IShellContentViewModel _shellContentViewModel;
        private const int AutomationGateTimeoutMs = 8000;
        /// <summary>
        /// Active pucks by TUIO id; an entry is removed only if it is still the same state object
        /// that asked for the removal.
        /// </summary>
        private readonly Dictionary<int, TuioPuckState> _activeTuioPucks = new Dictionary<int, TuioPuckState>();
        /// <summary>
        /// Ids of active pucks, kept in step with _activeTuioPucks when a puck is removed.
        /// </summary>
        private readonly List<int> _tuioPuckStack = new List<int>();
        private bool _tuioConfigParseDialogVisible = false;
        private bool _automationConfigParseDialogVisible = false;
        /// <summary>
        /// Number of operations currently holding the busy spinner; zero means it should be hidden.
        /// Read with Volatile and changed with Interlocked.
        /// </summary>
        private int _tuioSpinnerRefCount = 0;
        /// <summary>
        /// Automation content per id; reads and clears happen under _automationStateLock.
        /// </summary>
        private readonly Dictionary<int, AutomationContentState> _automationContentStates = new Dictionary<int, AutomationContentState>();
        private readonly object _automationStateLock = new object();
        private const string DefaultTuioSpinnerMessage = "Loading TUIO content...";
        /// <summary>
        /// Normalized spinner messages are cut to this many characters, the last one being an
        /// ellipsis.
        /// </summary>
        private const int TuioSpinnerMaxMessageLength = 80;
        /// <summary>
        /// Cancels the watchdog that force-resets the spinner after TuioSpinnerHardTimeoutMs.
        /// </summary>
        private CancellationTokenSource _tuioSpinnerWatchdogCts;
        private DateTime _tuioSpinnerWatchdogStartedUtc = DateTime.MinValue;
        private string _tuioSpinnerLastMessage;
        private const int TuioSpinnerHardTimeoutMs = 5000;
        #endregion





        #region Constructor & Dependancy Property
        public StageView()
        {
            InitializeComponent();
            touchHoldService = Locator.Current.GetService<TouchHoldService>();
            dialogHostService = Locator.Current.GetService<IDialogHostService>();
            doubleTapCheckTimer = new System.Windows.Threading.DispatcherTimer();
            doubleTapCheckTimer.Interval = TimeSpan.FromMilliseconds(DOUBLETAP_TIMER_DELAY);
            doubleTapCheckTimer.Tick += DoubleTapCheckTimerElapsed;
            scale = new ScaleTransform(1.0, 1.0);


            // Mirrors ViewModel into DataContext so XAML bindings follow the current view model.
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(this.disposables);
            // SetupStage runs on every ViewModel change, null included. The handler is removed
            // before it is added so the same view model is never subscribed twice, and a synthetic
            // AnnotationViewModel change then sets the handler's state up at once.
            this.WhenAnyValue(x => x.ViewModel).Subscribe(vm =>
            {
                SetupStage(vm);
                if (vm == null) return;
                vm.PropertyChanged -= vmPropertyChanged;
                vm.PropertyChanged += vmPropertyChanged;
                vmPropertyChanged(vm, new System.ComponentModel.PropertyChangedEventArgs(nameof(StageViewModel.AnnotationViewModel)));

            })
            .DisposeWith(this.disposables);
            // ActivateStage gets the activation disposables, so whatever it registers is released
            // on deactivation.
            this.WhenActivated(async (CompositeDisposable waDisposables) =>
            {
                ActivateStage(waDisposables);
            })
            .DisposeWith(this.disposables);
        }
        #endregion











        #region BackGroundHandling

        #endregion











        #region TUIO Controller HandlingMessages


        /// <summary>
        /// Returns true only when the gate was acquired, and the caller must then Release it. It
        /// returns false for a null gate, after the 8000 ms timeout, or on any other exception.
        /// </summary>
        private static async Task<bool> TryWaitAutomationGateAsync(SemaphoreSlim gate, string context)
        {
            if (gate == null) return false;
            try
            {
                using (var cts = new CancellationTokenSource(AutomationGateTimeoutMs))
                {
                    await gate.WaitAsync(cts.Token);
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Starts the 5 s hard-timeout task only while the spinner is active. A watchdog that is
        /// still running keeps its first start time, so new messages do not push the deadline back.
        /// </summary>
        private void EnsureTuioSpinnerWatchdogRunning(string messageForLog)
        {
            try
            {
                if (Volatile.Read(ref _tuioSpinnerRefCount) <= 0) return;
                _tuioSpinnerLastMessage = messageForLog;

                // If already running with current start time, keep it.
                if (_tuioSpinnerWatchdogCts != null && !_tuioSpinnerWatchdogCts.IsCancellationRequested)
                    return;

                // Records when the current watchdog period began.
                _tuioSpinnerWatchdogStartedUtc = DateTime.UtcNow;

                _tuioSpinnerWatchdogCts?.Cancel();
                _tuioSpinnerWatchdogCts?.Dispose();
                _tuioSpinnerWatchdogCts = new CancellationTokenSource();
                var token = _tuioSpinnerWatchdogCts.Token;

                // Waits on the token, so StopTuioSpinnerWatchdog cancels the wait and the task
                // returns without touching the spinner.
                _ = Task.Run(async () =>
                {
                    try { await Task.Delay(TuioSpinnerHardTimeoutMs, token); }
                    catch (TaskCanceledException) { return; }

                    // Checks the count again because the spinner may have ended just as the delay
                    // finished.
                    if (Volatile.Read(ref _tuioSpinnerRefCount) <= 0) return;

                    // Force reset on UI thread to avoid shell VM threading issues.
                    Dispatcher.Invoke(() =>
                    {
                        try { ResetTuioSpinner(); }
                        catch { }
                    });
                }, token);
            }
            catch { }
        }

        /// <summary>
        /// Clears the token so the next EnsureTuioSpinnerWatchdogRunning starts a fresh watchdog.
        /// </summary>
        private void StopTuioSpinnerWatchdog()
        {
            try
            {
                _tuioSpinnerWatchdogCts?.Cancel();
                _tuioSpinnerWatchdogCts?.Dispose();
                _tuioSpinnerWatchdogCts = null;
                _tuioSpinnerLastMessage = null;
            }
            catch { }
        }

        /// <summary>
        /// Begin comes before the action and End sits in finally, so the count stays balanced even
        /// when the action throws.
        /// </summary>
        private async Task ExecuteWithTuioSpinnerAsync(Func<Task> action, string message = null)
        {
            BeginTuioSpinner(message);
            try
            {
                await action();
            }
            finally
            {
                EndTuioSpinner();
            }
        }

        /// <summary>
        /// Only the first holder starts the spinner. Later holders only change the text, and only
        /// when they pass a message. Two overlapping operations take the count to 1 and then 2, and
        /// only the second End hides the spinner. A blank message on the first call queues nothing
        /// on the shell but still starts the count and the watchdog.
        /// </summary>
        private void BeginTuioSpinner(string message)
        {
            if (Interlocked.Increment(ref _tuioSpinnerRefCount) == 1)
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    UpdateTuioSpinnerMessageInternal(message);
                }
                EnsureTuioSpinnerWatchdogRunning(message);
            }
            else if (!string.IsNullOrWhiteSpace(message))
            {
                UpdateTuioSpinnerMessageInternal(message);
                EnsureTuioSpinnerWatchdogRunning(message);
            }
        }

        /// <summary>
        /// Ignored when no operation holds the spinner or the message is blank, so a late label
        /// never brings back a hidden spinner.
        /// </summary>
        private void UpdateTuioSpinnerMessage(string message)
        {
            if (Volatile.Read(ref _tuioSpinnerRefCount) <= 0) return;
            if (string.IsNullOrWhiteSpace(message)) return;
            UpdateTuioSpinnerMessageInternal(message);
        }

        /// <summary>
        /// Uses the cached shell view model or resolves one through Splat, and does nothing when
        /// none is available.
        /// </summary>
        private void UpdateTuioSpinnerMessageInternal(string message)
        {
            var shellVm = _shellContentViewModel ?? Locator.Current.GetService<IShellContentViewModel>();
            if (shellVm == null) return;
            var normalized = NormalizeTuioSpinnerMessage(message);
            shellVm.QueueIsBusy(_tuioSpinnerToken, normalized, 0.15);
            EnsureTuioSpinnerWatchdogRunning(normalized);
        }

        private void EndTuioSpinner()
        {
            // Without a shell view model nothing can be dequeued, so the count is forced to zero
            // instead of decremented.
            var shellVm = _shellContentViewModel ?? Locator.Current.GetService<IShellContentViewModel>();
            if (shellVm == null)
            {
                Interlocked.Exchange(ref _tuioSpinnerRefCount, 0);
                StopTuioSpinnerWatchdog();
                return;
            }
            if (Interlocked.Decrement(ref _tuioSpinnerRefCount) <= 0)
            {
                // Clamps to zero so that extra End calls cannot leave a negative count that would
                // swallow the next Begin.
                Interlocked.Exchange(ref _tuioSpinnerRefCount, 0);
                shellVm.DeQueueIsBusy(_tuioSpinnerToken);
                StopTuioSpinnerWatchdog();
            }
        }
        /// <summary>
        /// Drops every holder at once, whatever the count is. The watchdog uses this when the
        /// spinner has been stuck.
        /// </summary>
        private void ResetTuioSpinner()
        {
            var shellVm = _shellContentViewModel ?? Locator.Current.GetService<IShellContentViewModel>();
            if (shellVm == null)
            {
                Interlocked.Exchange(ref _tuioSpinnerRefCount, 0);
                StopTuioSpinnerWatchdog();
                return;
            }
            Interlocked.Exchange(ref _tuioSpinnerRefCount, 0);
            shellVm.DeQueueIsBusy(_tuioSpinnerToken);
            StopTuioSpinnerWatchdog();
        }

        /// <summary>
        /// A blank message becomes the default. A trimmed 100-character message becomes its first
        /// 79 characters plus "…", 80 in all.
        /// </summary>
        private string NormalizeTuioSpinnerMessage(string message)
        {
            var cleaned = string.IsNullOrWhiteSpace(message)
                ? DefaultTuioSpinnerMessage
                : message.Trim();

            if (cleaned.Length <= TuioSpinnerMaxMessageLength) return cleaned;
            return $"{cleaned.Substring(0, TuioSpinnerMaxMessageLength - 1)}…";
        }

        /// <summary>
        /// For puck 7 with layout "Wall\Intro.st" this returns "Puck ID: 7 - Intro", and with a
        /// negative id "Puck - Intro". It returns null when neither the content nor the fallback
        /// yields a label.
        /// </summary>
        private string BuildTuioContentSpinnerLabel(int puckId, TuioContentDefinition content, string fallbackLabel = null)
        {
            var contentLabel = DescribeTuioContent(content);
            if (string.IsNullOrWhiteSpace(contentLabel))
            {
                contentLabel = string.IsNullOrWhiteSpace(fallbackLabel)
                    ? null
                    : fallbackLabel.Trim();
            }

            if (string.IsNullOrWhiteSpace(contentLabel)) return null;
            var idPrefix = puckId >= 0 ? $"Puck ID: {puckId}" : "Puck";
            return $"{idPrefix} - {contentLabel}";
        }

        /// <summary>
        /// Prefers the label of the puck's base content, and uses the rotation bucket for the
        /// current angle only when there is none.
        /// </summary>
        private string BuildInitialTuioSpinnerLabel(TuioPuckState state, double angleRadians)
        {
            if (state == null) return null;

            var baseLabel = BuildTuioContentSpinnerLabel(
                state.PuckId,
                state.Config?.BaseContent,
                fallbackLabel: null);

            if (!string.IsNullOrWhiteSpace(baseLabel)) return baseLabel;

            return BuildRotationSpinnerLabel(state, angleRadians);
        }

        private string BuildRotationSpinnerLabel(TuioPuckState state, double angleRadians)
        {
            if (state == null) return null;

            var rotationContent = GetRotationContentForAngle(state.Config, angleRadians);
            if (rotationContent == null) return null;

            return BuildTuioContentSpinnerLabel(state.PuckId, rotationContent, fallbackLabel: null);
        }

        private TuioContentDefinition GetRotationContentForAngle(MediaItem config, double angleRadians)
        {
            if (config?.RotationMappings == null || config.RotationMappings.Count == 0) return null;
            // Mappings are in degrees, so π/2 radians becomes 90 before the bucket is looked up.
            var degrees = angleRadians * (180.0 / Math.PI);
            var bucketIndex = GetBucketIndex(config, degrees);
            // GetBucketIndex gives -1 when no range matches, which means no rotation content.
            if (bucketIndex < 0 || bucketIndex >= config.RotationMappings.Count) return null;
            return config.RotationMappings[bucketIndex]?.Content;
        }

        /// <summary>
        /// Precedence is layout name, then the media file name, then the content type.
        /// "layouts/Main.ST" gives "Main", and "C:\media\clip.mp4" gives "clip.mp4".
        /// </summary>
        private static string DescribeTuioContent(TuioContentDefinition content)
        {
            if (content == null) return null;

            if (!string.IsNullOrWhiteSpace(content.LayoutName))
            {
                var layoutDisplay = content.LayoutName.Trim();
                var slashIndex = Math.Max(layoutDisplay.LastIndexOf('\\'), layoutDisplay.LastIndexOf('/'));
                // A name ending in a slash has nothing after it, so the full trimmed string is
                // kept.
                if (slashIndex >= 0 && slashIndex + 1 < layoutDisplay.Length)
                {
                    layoutDisplay = layoutDisplay.Substring(slashIndex + 1);
                }

                if (layoutDisplay.EndsWith(".st", StringComparison.OrdinalIgnoreCase))
                {
                    layoutDisplay = layoutDisplay.Substring(0, layoutDisplay.Length - 3);
                }

                layoutDisplay = layoutDisplay.Trim();
                if (!string.IsNullOrWhiteSpace(layoutDisplay)) return layoutDisplay;
            }

            if (!string.IsNullOrWhiteSpace(content.MediaPath))
            {
                var fileName = Path.GetFileName(content.MediaPath.Trim());
                return string.IsNullOrWhiteSpace(fileName) ? content.MediaPath.Trim() : fileName;
            }

            if (!string.IsNullOrWhiteSpace(content.ContentType))
            {
                return content.ContentType.Trim();
            }

            return null;
        }

        /// <summary>
        /// Always disposes and nulls the token in finally, even if Cancel fails because the token
        /// was already disposed.
        /// </summary>
        private void CancelPendingRemoval(TuioPuckState state)
        {
            if (state?.PendingRemovalCts == null) return;

            try
            {
                if (!state.PendingRemovalCts.IsCancellationRequested)
                {
                    state.PendingRemovalCts.Cancel();
                }
            }
            catch (ObjectDisposedException)
            {
                // Already disposed, ignore.
            }
            finally
            {
                state.PendingRemovalCts.Dispose();
                state.PendingRemovalCts = null;
            }
        }

        private async Task ScheduleTuioPuckRemovalAsync(int id, TuioPuckState state)
        {
            // Only the newest removal timer counts; an earlier one is cancelled here.
            CancelPendingRemoval(state);

            var cts = new CancellationTokenSource();
            state.PendingRemovalCts = cts;

            try
            {
                // If something calls CancelPendingRemoval on this state during these 350 ms, the
                // delay is cancelled and the puck stays.
                await Task.Delay(TuioRemovalGracePeriodMs, cts.Token);
            }
            catch (TaskCanceledException)
            {
                return; // Object was updated before the timer elapsed.
            }

            // Cleared first so the removal step does not treat this finished timer as pending.
            state.PendingRemovalCts = null;
            await RemoveTuioPuckStateAsync(id, state);
        }

        private async Task RemoveTuioPuckStateAsync(int id, TuioPuckState state)
        {
            if (state == null) return;

            CancelPendingRemoval(state);

            // Stops a removal left over from an earlier state from deleting a newer state
            // registered under the same id.
            if (!_activeTuioPucks.TryGetValue(id, out var current) || !ReferenceEquals(current, state)) return;

            _activeTuioPucks.Remove(id);
            _tuioPuckStack.Remove(id);
            // Clears the queued rotation under the rotation lock, so a running rotation loop finds
            // nothing left and ends.
            lock (state.RotationSync)
            {
                state.PendingRotation = null;
                state.RotationQueueActive = false;
            }

            ShowTuioDebugMessage($"TUIO ID:{id} Removed");
            // Content is disposed while the spinner is up, labelled with the base content or
            // "Removing content".
            await ExecuteWithTuioSpinnerAsync(async () =>
            {
                state?.Dispose();
            }, BuildTuioContentSpinnerLabel(id, state?.Config?.BaseContent, fallbackLabel: "Removing content"));
            state.Dispose();
        }

        /// <summary>
        /// Runs operations on the same puck one at a time through its LoadGate. With a null state
        /// or gate the operation is skipped silently.
        /// </summary>
        private async Task RunTuioOperationAsync(TuioPuckState state, Func<Task> operation)
        {
            if (state == null || state.LoadGate == null) return;

            await state.LoadGate.WaitAsync();
            try
            {
                await operation();
            }
            finally
            {
                state.LoadGate.Release();
            }
        }

        private async Task QueueRotationUpdateAsync(TuioPuckState state, int puckId, double angleRadians, Vector2 position)
        {
            if (state == null) return;

            bool shouldStartProcessor;
            // The label is built from the incoming angle before locking, so the spinner names the
            // bucket being moved to.
            var spinnerLabel = BuildRotationSpinnerLabel(state, angleRadians);

            // Only the newest request is kept. If angles 10, 20 and 30 arrive while 10 is being
            // applied, 30 replaces 20 and 20 is never applied.
            lock (state.RotationSync)
            {
                state.PendingRotation = new TuioRotationRequest
                {
                    AngleRadians = angleRadians,
                    Position = position
                };

                // Exactly one caller becomes the processor: the one that finds no loop active.
                // Later callers only replace the pending request.
                shouldStartProcessor = !state.RotationQueueActive;
                if (shouldStartProcessor)
                {
                    state.RotationQueueActive = true;
                }
            }

            if (!shouldStartProcessor)
            {
                if (!string.IsNullOrWhiteSpace(spinnerLabel))
                {
                    UpdateTuioSpinnerMessage(spinnerLabel);
                }
                return;
            }

            // The caller that started the loop keeps the spinner until the loop empties.
            await ExecuteWithTuioSpinnerAsync(() => ProcessRotationQueueInternalAsync(state), spinnerLabel);
        }

        /// <summary>
        /// Runs until no request is pending. Each request applies rotation content and then
        /// rebuilds the z-order, all inside the puck's load gate.
        /// </summary>
        private async Task ProcessRotationQueueInternalAsync(TuioPuckState state)
        {
            while (true)
            {
                TuioRotationRequest? request;
                // Seeing null and marking the loop inactive happen under one lock. A concurrent
                // QueueRotationUpdateAsync therefore either leaves its request for this loop or
                // starts a new one, and a request is never stranded.
                lock (state.RotationSync)
                {
                    request = state.PendingRotation;
                    state.PendingRotation = null;
                    if (request == null)
                    {
                        state.RotationQueueActive = false;
                        break;
                    }
                }

                // A failing request is swallowed so later rotations still run.
                try
                {
                    await RunTuioOperationAsync(state, async () =>
                    {
                        await ApplyRotationContentAsync(state, request.Value.AngleRadians, request.Value.Position, state?.PuckId ?? -1);
                        await RecalculateZTiersAsync();
                        await RepairStageZIndexesContiguousAsync();
                    });
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Normalizes the angle into [0, 360): -30 becomes 330 and 725 becomes 5. It returns the
        /// index of the first mapping with MinAngle &lt;= angle &lt; MaxAngle, or -1 when there is
        /// no match or there are no mappings.
        /// </summary>
        private int GetBucketIndex(MediaItem item, double angle)
        {
            // Normalize to 0-360
            angle = (angle % 360.0 + 360.0) % 360.0;

            return item?.RotationMappings?
                .Select((r, i) => new { r, i })
                .FirstOrDefault(x => angle >= x.r.MinAngle && angle < x.r.MaxAngle)
                ?.i ?? -1;
        }
        private void TuioEventRouter_ObjectAdded(object sender, Tuio11Object e)
        {
            // Runs the handler on the dispatcher thread, where puck state and stage content are
            // changed.
            this.Dispatcher.Invoke(async () => await HandleTuioObjectAddedAsync(e));
        }

        private void TuioEventRouter_ObjectUpdated(object sender, Tuio11Object e)
        {
            this.Dispatcher.Invoke(async () => await HandleTuioObjectUpdatedAsync(e));
        }

        private void TuioEventRouter_ObjectRemoved(object sender, Tuio11Object e)
        {
            this.Dispatcher.Invoke(async () => await HandleTuioObjectRemovedAsync(e));
        }

        /// <summary>
        /// Gives every active puck its content again after a config reload. Each puck's config is
        /// looked up again by id, its base and rotation instances are removed, and content is
        /// applied again from its last known position and angle. Nothing is done without a shell
        /// view model or without active pucks.
        /// </summary>
        private async Task RefreshActiveTuioPucksForNewConfigAsync(string reason)
        {
            var shellVm = _shellContentViewModel
                   ?? Locator.Current.GetService<IShellContentViewModel>();
            if (shellVm == null) return;
            if (_activeTuioPucks == null || _activeTuioPucks.Count == 0) return;

            BeginTuioSpinner(reason);
            try
            {

                // Snapshot: avoid collection-modified during iteration
                var states = _activeTuioPucks.Values.ToList();

                foreach (var state in states)
                {
                    if (state == null) continue;

                    // Re-resolve config from the latest loaded dictionary
                    var newConfig = TuioNet.Demo.MediaLookupService.GetMediaItemById(state.PuckId);

                    // Key change: DO NOT keep stale state.Config
                    await RunTuioOperationAsync(state, async () =>
                    {
                        // Update config pointer
                        state.Config = newConfig;

                        // Reset any "already applied" markers so rotation/base re-apply paths run
                        state.CurrentRotationBucket = -1;
                        // Remove current instances (frees VM locks / cache keys)
                        await RemoveContentInstancesAsync(state.BaseContent);
                        await RemoveContentInstancesAsync(state.RotationContent);
                        state.BaseContent.Clear();
                        state.RotationContent.Clear();

                        //  If the puck no longer exists in the new config, just leave it empty.
                        if (newConfig == null)
                        {
                            return;
                        }

                        // Rebuild Z tiers first so zIndex is consistent
                        await RecalculateZTiersAsync();

                        // Re-apply base using last known position (no new physical TUIO event needed)
                        await ApplyBaseContentAsync(state, state.LastPosition, state.PuckId);

                        // Re-apply rotation using last known angle
                        await ApplyRotationContentAsync(state, state.LastAngleRadians, state.LastPosition, state.PuckId);

                        await RecalculateZTiersAsync();
                        await RepairStageZIndexesContiguousAsync();
                    });
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Allow mapping pump to publish internal state to device before spinner release.
                await Task.Delay(750);
                // Balances the BeginTuioSpinner above.
                EndTuioSpinner();
            }
        }

        /// <summary>
        /// Runs only on the wall SKU, and only when TUIO receiving or the automation server is
        /// enabled. It compares the stage's tuioData.json path and workspace root, ignoring case,
        /// with what MediaLookupService has loaded. It reloads and refreshes only when either one
        /// differs.
        /// </summary>
        private async Task EnsureTuioWorkspaceUpToDateAsync()
        {
            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            // Only relevant for your “wall” flow (same gating you use elsewhere)
            if (!AppInfo.Instance.IsWallSku || playerSettings == null)
                return;

            bool allowTuio = playerSettings.AllowTuioRecieveMessages;
            bool automationEnabled = playerSettings.EnableAutomationServer;
            if (!allowTuio && !automationEnabled) return;

            // Serialize reload so rapid TUIO events don’t stampede
            await _tuioWorkspaceReloadGate.WaitAsync();
            try
            {
                // Returns with nothing done if either path cannot be resolved.
                var (stageMetaFolder, workspaceRoot) = await ResolveTuioWorkspacePathsAsync();

                if (string.IsNullOrWhiteSpace(stageMetaFolder) ||
                    string.IsNullOrWhiteSpace(workspaceRoot))
                {
                    return; // can’t compute reliably => do nothing
                }

                var expectedTuioFile = Path.Combine(stageMetaFolder, "tuioData.json");

                // What is currently loaded?
                var loadedWatched = TuioNet.Demo.MediaLookupService.WatchedFilePath;
                var loadedRoot = TuioNet.Demo.MediaLookupService.WorkspaceRootPath;

                bool sameFile =
                    string.Equals(expectedTuioFile, loadedWatched, StringComparison.OrdinalIgnoreCase);

                bool sameRoot =
                    string.Equals(workspaceRoot, loadedRoot, StringComparison.OrdinalIgnoreCase);

                // Cache latest known (optional but handy)
                _tuioStageMetaFolder = stageMetaFolder;
                _tuioWorkspaceRoot = workspaceRoot;
                _tuioStageLayoutsFolder = Path.Combine(stageMetaFolder, "stageLayouts");

                if (sameFile && sameRoot)
                {
                    return;
                }

                LogHost.Default.Info(
                    $"[TUIO] Workspace mismatch detected on event. " +
                    $"Expected='{expectedTuioFile}' Root='{workspaceRoot}' " +
                    $"Loaded='{loadedWatched}' LoadedRoot='{loadedRoot}'",
                    "EnsureTuioWorkspaceUpToDateAsync");

                // 1) Ensure folder + file exist
                try
                {
                    await ReactivSuite.EnsureFolderExistsAsync(stageMetaFolder);
                }
                catch { }

                // Writes a file through SaveToFile when none exists, so the load below has a file
                // to read.
                if (!File.Exists(expectedTuioFile))
                {
                    try { TuioNet.Demo.MediaLookupService.SaveToFile(expectedTuioFile); }
                    catch { }
                }

                // 2) Reload for current layout
                TuioNet.Demo.MediaLookupService.LoadFromFile(expectedTuioFile, workspaceRoot);

                ShowTuioDebugMessage($"TUIO loaded: {expectedTuioFile}");

                LogHost.Default.Info(
                    $"[TUIO] Loaded '{expectedTuioFile}'. " +
                    $"Watched='{TuioNet.Demo.MediaLookupService.WatchedFilePath}' " +
                    $"RootForPaths='{TuioNet.Demo.MediaLookupService.WorkspaceRootPath}' " +
                    $"Items={TuioNet.Demo.MediaLookupService.MediaItemCount}",
                    "EnsureTuioWorkspaceUpToDateAsync");

                await RefreshActiveTuioPucksForNewConfigAsync(
                    "TUIO workspace detected -> refreshed");

                // With automation on, the old automation content is removed and the bridge is
                // restarted for the new metadata folder. If the gate cannot be entered within 8 s,
                // this step is skipped and nothing is logged.
                if (automationEnabled)
                {
                    var enteredGate = await TryWaitAutomationGateAsync(
                        _automationGate,
                        "EnsureTuioWorkspaceUpToDateAsync(workspace switch - automation enabled)");
                    if (!enteredGate) return;

                    try
                    {
                        List<TuioContentInstance> removedInstances;
                        // Instances are gathered and the dictionary cleared under the lock.
                        // Removing them from the stage is awaited after the lock is released.
                        lock (_automationStateLock)
                        {
                            removedInstances = _automationContentStates.Values
                                .SelectMany(s => s.BaseInstances.Concat(s.SubInstances))
                                .ToList();
                            _automationContentStates.Clear();
                        }

                        if (removedInstances.Count > 0)
                        {
                            await RemoveContentInstancesAsync(removedInstances);
                        }

                        ShutdownAutomationBridge();
                        InitializeAutomationBridge(stageMetaFolder);
                    }
                    finally
                    {
                        _automationGate.Release();
                    }

                    // Runs after the gate is released, to bring automation content back for the
                    // new config.
                    await RefreshActiveAutomationForNewConfigAsync(
                        "Automation workspace detected -> refreshed");
                    return;
                }

                {
                    // With automation off, the old automation content is cleared and the bridge is
                    // shut down with no restart.
                    var enteredGate = await TryWaitAutomationGateAsync(
                        _automationGate,
                        "EnsureTuioWorkspaceUpToDateAsync(workspace switch - automation disabled)");
                    if (!enteredGate) return;

                    try
                    {
                        List<TuioContentInstance> removedInstances;
                        lock (_automationStateLock)
                        {
                            removedInstances = _automationContentStates.Values
                                .SelectMany(s => s.BaseInstances.Concat(s.SubInstances))
                                .ToList();
                            _automationContentStates.Clear();
                        }
                        if (removedInstances.Count > 0)
                        {
                            await RemoveContentInstancesAsync(removedInstances);
                        }

                        ShutdownAutomationBridge();
                    }
                    finally
                    {
                        _automationGate.Release();
                    }
                }

            }
            finally
            {
                // Released in finally so every early return frees the reload gate.
                _tuioWorkspaceReloadGate.Release();
            }
        }
        #endregion
    }
}
