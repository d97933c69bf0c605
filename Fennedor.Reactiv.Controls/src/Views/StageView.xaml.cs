/*
 * Handles TUIO puck events and an automation bridge for the stage, turning configured content
 * definitions into items on the scatter view. A puck that is placed gets its entry from the
 * tuioData.json lookup. Its base content is spawned first, then the rotation content for the
 * bucket its angle falls into. Later moves and turns only swap the rotation content, and lifting
 * the puck schedules its removal instead of removing it at once. Automation events from the static
 * MilaFen MediaLookupService and ElnoViaEvents are marshalled to the dispatcher and checked
 * against licensing. Clear-all and invalidation run under `_automationGate`, and per-id state
 * lives in `_automationContentStates`, guarded by `_automationStateLock`. Failures to parse either
 * config file raise an error dialog, and only one dialog per file can be open at a time.
 */
using MilaFen.Core.Events;
using MilaFen.Core.Models;
using Splat;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using TuioNet.Demo;
using TuioNet.Tuio11;
using Fennedor.Helpers;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services;
using Fennedor.Services.WindowsServices;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using MediaLookupService = MilaFen.Core.Services.MediaLookupService;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for StageView.xaml
    /// </summary>
    public partial class StageView
    {
        /// <summary>
        /// Dispatcher.Invoke runs the async lambda on the UI thread and returns its Task without
        /// awaiting it, so this handler returns once the lambda reaches its first incomplete await.
        /// </summary>
        private void OnTuioConfigReloaded(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke<Task>(async () =>
            {
                // Without a shell view model there is nowhere to show the spinner, so the refresh
                // is skipped entirely.
                if ((this._shellContentViewModel ?? Locator.Current.GetService<IShellContentViewModel>()) == null)
                    return;
                this.BeginTuioSpinner("TUIO config reloaded");
                try
                {
                    // A failed refresh is swallowed here so that the finally block still runs and
                    // the spinner is always ended.
                    try {
                        await this.RefreshActiveTuioPucksForNewConfigAsync("TUIO config reloaded");
                    }
                    catch (Exception ex)
                    {
                    }
                }
                finally
                {
                    // Keeps the spinner on screen for at least 750 ms after the refresh, so even
                    // an instant refresh shows its message; EndTuioSpinner sits in finally so the
                    // Begin/End calls stay paired when the refresh throws.
                    await Task.Delay(750);
                    this.EndTuioSpinner();
                }
            });
        }

        /// <summary>
        /// A symbol id that is already tracked is treated as the same puck coming back. Its pending
        /// removal is cancelled, it takes the new session id and it is handled like a rotation
        /// update, so its content is not respawned. An unknown id builds a fresh TuioPuckState and
        /// spawns base and then rotation content under the spinner.
        /// </summary>
        private async Task HandleTuioObjectAddedAsync(Tuio11Object e)
        {
            await this.EnsureTuioWorkspaceUpToDateAsync();
            // Pucks are keyed by symbol (fiducial) id and not by session id, so two physical pucks
            // carrying the same symbol share one state entry.
            int id = (int)e.SymbolId;
            long sessionId = (long)e.SessionId;
            if (this._activeTuioPucks.TryGetValue(id, out TuioPuckState existing))
            {
                // Removal is scheduled rather than done at once (see
                // ScheduleTuioPuckRemovalAsync), so a puck lifted and put back quickly keeps its
                // content.
                this.CancelPendingRemoval(existing);
                if (existing.SessionId != sessionId)
                    existing.SessionId = sessionId;
                existing.LastAngleRadians = e.Angle;
                existing.LastPosition = e.Position;
                await this.QueueRotationUpdateAsync(existing, id, e.Angle, e.Position);
            }
            else
            {
                // This is the TuioNet.Demo lookup backed by tuioData.json, which is separate from
                // the aliased MilaFen MediaLookupService that drives automation.
                TuioNet.Demo.MediaItem config = TuioNet.Demo.MediaLookupService.GetMediaItemById(id);
                if (config == null)
                {
                    this.ShowTuioDebugMessage(string.Format("TUIO ID:{0} not in tuioData.json", id));
                }
                else
                {
                    try
                    {
                        // Builds a log label such as "layout:Intro" for a layout named Intro,
                        // "media:" plus the path for media, or "(no base content)".
                        string contentDesc = config.BaseContent == null ? "(no base content)"
                            : TuioContentDefinitionTypes.IsLayout(config.BaseContent.ContentType) ? "layout:" + config.BaseContent.LayoutName
                            : "media:" + config.BaseContent.MediaPath;
                        LogHost.Default.Info($"[TUIO] Puck {id} -> {contentDesc} (tuioData='{TuioNet.Demo.MediaLookupService.WatchedFilePath}')", "HandleTuioObjectAddedAsync");
                    }
                    catch { }
                    // ClearOnStart wipes the whole stage before this puck's own content is
                    // spawned, so the puck starts on an empty stage.
                    if (config.ClearOnStart)
                        await this.ClearEntireStageAsync();
                    TuioPuckState state = new TuioPuckState()
                    {
                        PuckId = id,
                        SessionId = sessionId,
                        Config = config,
                        LastAngleRadians = e.Angle,
                        LastPosition = e.Position
                    };
                    // The state is registered before any awaited spawning, so update and remove
                    // events that arrive meanwhile find it; IsInitialized is set only once
                    // spawning has finished.
                    this._activeTuioPucks[id] = state;
                    // `_tuioPuckStack` records ids in placement order, and the Contains check
                    // keeps each id in it only once.
                    if (!this._tuioPuckStack.Contains(id))
                        this._tuioPuckStack.Add(id);
                    this.ShowTuioDebugMessage(string.Format("TUIO ID:{0} Added", id));
                    string spinnerInitialLabel = this.BuildInitialTuioSpinnerLabel(state, e.Angle);
                    await this.ExecuteWithTuioSpinnerAsync(async () =>
                    {
                        StageViewModel viewModel = this.GetViewModel();
                        // When the view model or its ScatterView is not ready yet, this waits 500
                        // ms once and fetches the view model again; spawning goes ahead either
                        // way.
                        if ((viewModel != null ? (viewModel.ScatterView != null ? 1 : 0) : 0) == 0)
                        {
                            await Task.Delay(500);
                            viewModel = this.GetViewModel();
                        }
                        // Base content has to go first because ApplyRotationContentAsync places
                        // rotation content above MaxBaseContentZ, and ApplyBaseContentAsync
                        // computes that value.
                        await this.ApplyBaseContentAsync(state, e.Position, id);
                        await this.ApplyRotationContentAsync(state, e.Angle, e.Position, id);
                        state.IsInitialized = true;
                    }, spinnerInitialLabel);
                }
            }
        }

        /// <summary>
        /// Shows a transient message through the shell's busy queue. Each call uses its own token
        /// object, so overlapping messages are dequeued independently, each about two seconds after
        /// it was queued.
        /// </summary>
        private void ShowTuioDebugMessage(string message)
        {
            IShellContentViewModel shell = this._shellContentViewModel ??
                                           Locator.Current.GetService<IShellContentViewModel>();
            if (shell == null)
                return;
            object token = new object();
            shell.QueueIsBusy(token, message, 0.15);
            // The Task.Delay continuation runs off the UI thread, which is why the dequeue is
            // marshalled back through Dispatcher.Invoke.
            Task.Delay(2000).ContinueWith((Action<Task>)(_ =>
                this.Dispatcher.Invoke((Action)(() => shell.DeQueueIsBusy(token)))));
        }

        /// <summary>
        /// The visible flag is set and tested on the UI thread through UIThreadHelper, so repeated
        /// parse failures from the file watcher cannot stack several dialogs. The flag is cleared
        /// in finally, which also covers the early return when no message box service is
        /// registered.
        /// </summary>
        private void OnTuioConfigParseFailed(string filePath, string errorMessage)
        {
            UIThreadHelper.RunAsync(async () =>
            {
                if (this._tuioConfigParseDialogVisible)
                    return;
                this._tuioConfigParseDialogVisible = true;
                try
                {
                    IStandardMessageBoxService service = Locator.Current
                        .GetService<IStandardMessageBoxService>();
                    if (service == null)
                        return;
                    // A blank path still gives the user a file name, so the dialog reads "Unable
                    // to parse 'tuioData.json'." followed by a blank line and the parser's error
                    // text.
                    string fileName = string.IsNullOrWhiteSpace(filePath)
                        ? "tuioData.json"
                        : Path.GetFileName(filePath);
                    string message = "Unable to parse '" + fileName + "'." + Environment.NewLine +
                                     Environment.NewLine + errorMessage;
                    await service.ShowMessageBoxAsync(message, "TUIO Configuration Error",
                        StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true);
                }
                finally
                {
                    this._tuioConfigParseDialogVisible = false;
                }
            });
        }

        /// <summary>
        /// Same single-dialog guard as the TUIO handler, with its own flag, so a TUIO error and an
        /// automation error can each show one dialog at the same time.
        /// </summary>
        private void OnAutomationConfigParseFailed(string filePath, string errorMessage)
        {
            UIThreadHelper.RunAsync(async () =>
            {
                if (this._automationConfigParseDialogVisible)
                    return;
                this._automationConfigParseDialogVisible = true;
                try
                {
                    IStandardMessageBoxService service = Locator.Current
                        .GetService<IStandardMessageBoxService>();
                    if (service == null)
                        return;
                    string fileName = string.IsNullOrWhiteSpace(filePath)
                        ? "mediaConfig.json"
                        : Path.GetFileName(filePath);
                    string message = "Unable to parse '" + fileName + "'." + Environment.NewLine +
                                     Environment.NewLine + errorMessage;
                    await service.ShowMessageBoxAsync(message,
                        "Automation Configuration Error", StandardMessageBoxButton.OK,
                        StandardMessageBoxImage.Error, true);
                }
                finally
                {
                    this._automationConfigParseDialogVisible = false;
                }
            });
        }

        /// <summary>
        /// The ConfigParseFailed event is bound through reflection, so when the static event is
        /// absent from MediaLookupService the subscription is simply skipped. Unsubscribing first
        /// keeps repeated calls from attaching the handler twice.
        /// </summary>
        private void TrySubscribeAutomationConfigParseFailed()
        {
            this.TryUnsubscribeAutomationConfigParseFailed();
            try
            {
                EventInfo eventInfo = typeof(MediaLookupService).GetEvent("ConfigParseFailed",
                    BindingFlags.Static | BindingFlags.Public);
                if (eventInfo == null)
                    return;
                // With throwOnBindFailure set to false, CreateDelegate returns null instead of
                // throwing when OnAutomationConfigParseFailed does not match the event's delegate
                // type, and the null check then ends the method.
                Delegate handler =
                    Delegate.CreateDelegate(eventInfo.EventHandlerType, this,
                        "OnAutomationConfigParseFailed", false);
                if (handler == null)
                    return;
                // A null target is passed because the event is static.
                eventInfo.AddEventHandler(null, handler);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// A freshly created delegate can remove the earlier subscription because delegate equality
        /// compares the target instance and the method, not the delegate object.
        /// </summary>
        private void TryUnsubscribeAutomationConfigParseFailed()
        {
            try
            {
                EventInfo eventInfo = typeof(MediaLookupService).GetEvent("ConfigParseFailed",
                    BindingFlags.Static | BindingFlags.Public);
                if (eventInfo == null)
                    return;
                Delegate handler =
                    Delegate.CreateDelegate(eventInfo.EventHandlerType, this,
                        "OnAutomationConfigParseFailed", false);
                if (handler == null)
                    return;
                eventInfo.RemoveEventHandler(null, handler);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The config path is mediaConfig.json inside stageMetaFolder, or inside the application
        /// base directory when the folder is blank. The config-reload and parse-failure handlers
        /// are attached before the file is loaded and watched. After that the media
        /// add/remove/clear events are wired up. Any exception in this sequence is reported as a
        /// debug message and not rethrown.
        /// </summary>
        private void InitializeAutomationBridge(string stageMetaFolder)
        {
            try
            {
                string baseDir = !string.IsNullOrWhiteSpace(stageMetaFolder)
                    ? stageMetaFolder
                    : AppDomain.CurrentDomain.BaseDirectory;
                this._automationConfigPath =
                    Path.Combine(baseDir ?? AppDomain.CurrentDomain.BaseDirectory, "mediaConfig.json");
                // The config file update is attempted before loading, and a failure there does not
                // stop the bridge from starting.
                try { ServiceManager.TryUpdateAutomationConfigFile(this._automationConfigPath); } catch { }
                // Removing the handler before adding it keeps a repeated initialisation from
                // attaching OnAutomationConfigReloaded twice.
                MediaLookupService.ConfigReloaded -= new EventHandler(this.OnAutomationConfigReloaded);
                MediaLookupService.ConfigReloaded += new EventHandler(this.OnAutomationConfigReloaded);
                this.TrySubscribeAutomationConfigParseFailed();
                // Loading comes after the subscriptions so that any parse-failure or reload events
                // raised by the first load reach this view's handlers.
                MediaLookupService.LoadFromFile(this._automationConfigPath);
                MediaLookupService.StartFileWatcher(this._automationConfigPath);
                ElnoViaEvents.MediaAdded += new EventHandler<MediaEvent>(this.OnAutomationMediaAdded);
                ElnoViaEvents.MediaRemoved += new EventHandler<MediaEvent>(this.OnAutomationMediaRemoved);
                ElnoViaEvents.AllMediaCleared += new EventHandler(this.OnAutomationAllCleared);
                this.ShowTuioDebugMessage("Automation bridge enabled (service-hosted API)");
                try {
                    LogHost.Default.Info($"[Automation] Loaded '{_automationConfigPath}'. Items={MediaLookupService.MediaConfigs.Count} RootForPaths='{_tuioWorkspaceRoot}'", "InitializeAutomationBridge");
                } catch { }
            }
            catch (Exception ex)
            {
                this.ShowTuioDebugMessage("Automation server error: " + ex.Message);
            }
        }

        /// <summary>
        /// Detaches every handler that InitializeAutomationBridge attached and stops the file
        /// watcher. Only the tracking dictionary is cleared; items already spawned on the stage are
        /// not removed here.
        /// </summary>
        private void ShutdownAutomationBridge()
        {
            ElnoViaEvents.MediaAdded -= new EventHandler<MediaEvent>(this.OnAutomationMediaAdded);
            ElnoViaEvents.MediaRemoved -= new EventHandler<MediaEvent>(this.OnAutomationMediaRemoved);
            ElnoViaEvents.AllMediaCleared -= new EventHandler(this.OnAutomationAllCleared);
            MediaLookupService.ConfigReloaded -= new EventHandler(this.OnAutomationConfigReloaded);
            this.TryUnsubscribeAutomationConfigParseFailed();
            MediaLookupService.StopFileWatcher();
            // The lock is taken because the gated automation handlers read and swap this
            // dictionary under the same lock.
            lock (this._automationStateLock)
                this._automationContentStates.Clear();
            try {
                LogHost.Default.Info($"[Automation] Stopped watcher for '{_automationConfigPath}'. Cleared automation state.", "ShutdownAutomationBridge");
            } catch { }
        }

        /// <summary>
        /// When mediaConfig.json changes, the automation content that is currently shown is rebuilt
        /// from the new definitions; the file name appears in the refresh message.
        /// </summary>
        private void OnAutomationConfigReloaded(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke<Task>(async () =>
            {
                try
                {
                    await this.EnsureTuioWorkspaceUpToDateAsync();
                    string configFileName = string.IsNullOrWhiteSpace(this._automationConfigPath)
                        ? "mediaConfig.json"
                        : Path.GetFileName(this._automationConfigPath);
                    await this.RefreshActiveAutomationForNewConfigAsync("Automation CONFIG RELOAD (" +
                        configFileName + ") -> refreshed");
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Blank log lines are dropped so that empty busy messages are never queued.
        /// </summary>
        private void OnAutomationServerLog(object sender, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;
            this.ShowTuioDebugMessage("Automation: " + message);
        }

        /// <summary>
        /// InvokeAsync queues the work on the UI thread without blocking the thread that raised the
        /// event. When a licensing service exists and CanRunSuite is false, the user sees the
        /// freemium popup and no media is added. A missing licensing service counts as licensed.
        /// </summary>
        private void OnAutomationMediaAdded(object sender, MediaEvent e)
        {
            this.Dispatcher.InvokeAsync<Task>((Func<Task>)(async () =>
            {
                LicensingService service = Locator.Current.GetService<LicensingService>();
                if (service != null && !service.CanRunSuite)
                {
                    await service.ShowFreemiumPopup(LocalizationProviderHelper.GetLocalizedValue<string>("AutomationAPI"));
                }
                else
                {
                    await this.EnsureTuioWorkspaceUpToDateAsync();
                    await this.HandleAutomationMediaAddedAsync(e);
                }
            }));
        }

        private void OnAutomationMediaRemoved(object sender, MediaEvent e)
        {
            this.Dispatcher.InvokeAsync<Task>((Func<Task>)(async () =>
            {
                LicensingService service2 = Locator.Current.GetService<LicensingService>();
                // This reads as "not licensed" only when the service exists and CanRunSuite is
                // false; a missing service maps to 1 and counts as allowed. Removal is then
                // skipped silently, without a popup.
                if (((service2 != null) ? (service2.CanRunSuite ? 1 : 0) : 1) == 0)
                {
                    return;
                }
                await this.EnsureTuioWorkspaceUpToDateAsync();
                await this.HandleAutomationMediaRemovedAsync(e);
            }));
        }

        private void OnAutomationAllCleared(object sender, EventArgs e)
        {
            this.Dispatcher.InvokeAsync<Task>((Func<Task>)(async () =>
            {
                LicensingService service2 = Locator.Current.GetService<LicensingService>();
                // Same licensing rule as for removal: a clear-all is ignored without any popup
                // when the suite cannot run.
                if (((service2 != null) ? (service2.CanRunSuite ? 1 : 0) : 1) == 0)
                {
                    return;
                }
                await this.EnsureTuioWorkspaceUpToDateAsync();
                await this.HandleAutomationAllClearedAsync();
            }));
        }

        /// <summary>
        /// The gate serialises clear-all with the other gated automation work. When
        /// TryWaitAutomationGateAsync does not get the gate, the request is dropped. Once acquired,
        /// the gate and the spinner are both released in finally.
        /// </summary>
        private async Task HandleAutomationAllClearedAsync()
        {
            if (!await TryWaitAutomationGateAsync(this._automationGate,
                    "HandleAutomationAllClearedAsync()"))
                return;
            this.BeginTuioSpinner("Automation CLEAR ALL");
            try
            {
                List<AutomationContentState> snapshot;
                // The states are copied and the dictionary is emptied under the lock, and the
                // awaited removals then run on the copy outside it, since a C# lock block cannot
                // contain an await.
                lock (this._automationStateLock)
                {
                    snapshot = this._automationContentStates.Values.ToList<AutomationContentState>();
                    this._automationContentStates.Clear();
                }
                foreach (AutomationContentState state in snapshot)
                {
                    var instances =
                        state.BaseInstances.Concat<TuioContentInstance>(
                            state.SubInstances).ToList<TuioContentInstance>();
                    await this.RemoveContentInstancesAsync(instances);
                }
                // After the tracked instances are removed, the whole stage is cleared as well,
                // which also takes away content that automation did not spawn.
                await this.ClearEntireStageAsync();
                this.ShowTuioDebugMessage("Automation CLEAR ALL");
            }
            finally
            {
                this.EndTuioSpinner();
                this._automationGate.Release();
            }
        }

        /// <summary>
        /// Removes and returns the state in one locked step, so exactly one caller ends up owning a
        /// given state; returns null when the id is not tracked.
        /// </summary>
        private AutomationContentState DetachAutomationState(int id)
        {
            lock (this._automationStateLock)
            {
                if (!this._automationContentStates.TryGetValue(id, out AutomationContentState automationContentState))
                    return null;
                this._automationContentStates.Remove(id);
                return automationContentState;
            }
        }

        /// <summary>
        /// Removes the spawned instances of a state and resets it to empty, leaving it ready to be
        /// filled again. Callers that already hold `_automationGate` pass gateAlreadyHeld so the
        /// gate is not waited on a second time. A null state, or a gate that cannot be acquired,
        /// returns without doing anything.
        /// </summary>
        private async Task InvalidateAutomationStateAsync(int automationId, AutomationContentState state,
            string reason, bool gateAlreadyHeld = false)
        {
            if (state == null)
                return;
            bool acquiredHere = false;
            if (!gateAlreadyHeld)
            {
                acquiredHere =
                    await TryWaitAutomationGateAsync(this._automationGate,
                        string.Format("InvalidateAutomationStateAsync(id={0})", automationId));
                if (!acquiredHere)
                    return;
            }
            this.BeginTuioSpinner(string.Format("Automation INVALIDATE ID:{0}", automationId));
            try
            {
                // The instances are copied into a new list before both lists are cleared, so the
                // removal still receives them while the state is already reset.
                var instances = state.BaseInstances.Concat<TuioContentInstance>(
                    state.SubInstances).ToList<TuioContentInstance>();
                state.BaseInstances.Clear();
                state.SubInstances.Clear();
                state.CurrentSubId = new int?();
                await this.RemoveContentInstancesAsync(instances);
                this.ShowTuioDebugMessage(string.Format("Automation ID:{0} cache invalidated ({1})",
                    automationId, reason));
            }
            finally
            {
                this.EndTuioSpinner();
                // The gate is released only when this call acquired it; a gate held by the caller
                // remains the caller's to release.
                if (!gateAlreadyHeld & acquiredHere)
                    this._automationGate.Release();
            }
        }

        /// <summary>
        /// Converts an automation definition and spawns it, scaled to fit the scatter view. A media
        /// definition is rejected with a debug message when its path is blank, or when it is
        /// neither an absolute non-file URI (such as an http address) nor an existing file. A
        /// rejection, or a definition that converts to null, yields an empty list. Layouts skip the
        /// path checks entirely.
        /// </summary>
        private async Task<List<TuioContentInstance>> SpawnAutomationContentAsync(
            ContentDefinition definition, Vector2 tuioPosition, double baseZ = 0)
        {
            TuioContentDefinition tuioContent = this.ConvertToTuioContent(definition);
            if (tuioContent == null)
                return new List<TuioContentInstance>();
            if (!TuioContentDefinitionTypes.IsLayout(tuioContent.ContentType))
            {
                string mediaPath = tuioContent.MediaPath;
                if (string.IsNullOrWhiteSpace(mediaPath))
                {
                    this.ShowTuioDebugMessage("Automation media missing MediaPath in mediaConfig.json");
                    return new List<TuioContentInstance>();
                }
                // A relative path was already resolved against the workspace root by
                // ConvertToTuioContent, so File.Exists sees the full path; absolute file URIs
                // still have to exist on disk.
                if (!(Uri.TryCreate(mediaPath, UriKind.Absolute, out Uri resultUri) && !resultUri.IsFile) &&
                    !File.Exists(mediaPath))
                {
                    this.ShowTuioDebugMessage("Automation media not found: " + mediaPath);
                    return new List<TuioContentInstance>();
                }
            }
            List<TuioContentInstance> instances = await this.SpawnContentAsync(tuioContent, tuioPosition, baseZ, true);
            return instances;
        }

        /// <summary>
        /// Reads an optional public instance property by name, so definitions that lack Scale or
        /// ZOffset still convert. Common boxed numeric types are widened directly. Any other value
        /// goes through an invariant-culture parse, so a string "1.5" gives 1.5, while "1,5" fails
        /// and gives null. A missing property, a null value or an exception also gives null.
        /// </summary>
        private static double? TryGetOptionalNumericProperty(object source, string propertyName)
        {
            if (source == null || string.IsNullOrWhiteSpace(propertyName))
                return new double?();
            try
            {
                PropertyInfo property =
                    source.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                if (property == null)
                    return new double?();
                object value = property.GetValue(source, null);
                switch (value)
                {
                    case null:
                        return new double?();
                    case double d:
                        return new double?(d);
                    case float floatValue:
                        return new double?(floatValue);
                    case Decimal decimalValue:
                        return new double?((double)decimalValue);
                    case int intValue:
                        return new double?(intValue);
                    case long longValue:
                        return new double?(longValue);
                    case short shortValue:
                        return new double?(shortValue);
                    default:
                        double result;
                        return !double.TryParse(
                            Convert.ToString(value, CultureInfo.InvariantCulture),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out result)
                            ? new double?()
                            : new double?(result);
                }
            }
            catch
            {
            }
            return new double?();
        }

        /// <summary>
        /// Returns the property value only when it is actually a string; a missing property, a
        /// value of another type or a reflection exception gives null.
        /// </summary>
        private static string TryGetOptionalStringProperty(object source, string propertyName)
        {
            if (source == null || string.IsNullOrWhiteSpace(propertyName))
                return null;
            try
            {
                PropertyInfo property =
                    source.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                return !(property == null) ? property.GetValue(source, null) as string : null;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Maps an automation ContentDefinition onto a TuioContentDefinition. ContentType "layout"
        /// in any letter case becomes a layout, and every other value, null included, becomes
        /// media. Scale falls back to 1.0 when it is missing or not positive, so a Scale of -2
        /// becomes 1.0. ZOffset falls back to 0.
        /// </summary>
        private TuioContentDefinition ConvertToTuioContent(ContentDefinition definition)
        {
            if (definition == null)
                return null;
            bool isLayout = string.Equals(definition.ContentType, "layout", StringComparison.OrdinalIgnoreCase);
            double? scaleValue = StageView.TryGetOptionalNumericProperty(definition, "Scale");
            double scale = scaleValue.HasValue && scaleValue.Value > 0.0 ? scaleValue.Value : 1.0;
            double zOffset = StageView.TryGetOptionalNumericProperty(definition, "ZOffset")
                .GetValueOrDefault();
            TuioContentDefinition tuioContent = new TuioContentDefinition()
            {
                ContentType = isLayout ? "layout" : "media",
                LayoutName = definition.LayoutName,
                MediaPath = this.ResolveAutomationMediaPath(definition.MediaPath),
                Position = new Point(-1.0, -1.0),
                Scale = scale,
                ZOffset = zOffset
            };
            // Position must be exactly two comma-separated invariant numbers: "0.25, 0.75" gives
            // (0.25, 0.75), while "0.25;0.75" or three parts leave (-1,-1).
            string position = StageView.TryGetOptionalStringProperty(definition, "Position");
            if (!string.IsNullOrWhiteSpace(position))
            {
                string[] parts = position.Split(',');
                double x;
                double y;
                if (parts.Length == 2 && double.TryParse(parts[0].Trim(),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                    double.TryParse(parts[1].Trim(),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                    tuioContent.Position = new Point(x, y);
            }
            return tuioContent;
        }

        /// <summary>
        /// Blank and rooted paths are returned unchanged, and so is every path when no workspace
        /// root is set. A relative path is combined with the root and normalised, so root C:\Stage
        /// with media\a.mp4 gives C:\Stage\media\a.mp4. When GetFullPath throws, for example on
        /// invalid characters, the path is returned as it was given.
        /// </summary>
        private string ResolveAutomationMediaPath(string mediaPath)
        {
            if (string.IsNullOrWhiteSpace(mediaPath))
                return mediaPath;
            if (Path.IsPathRooted(mediaPath) || string.IsNullOrWhiteSpace(this._tuioWorkspaceRoot))
                return mediaPath;
            try
            {
                return Path.GetFullPath(Path.Combine(this._tuioWorkspaceRoot, mediaPath));
            }
            catch
            {
                return mediaPath;
            }
        }

        /// <summary>
        /// Moves and turns of a tracked puck record the latest angle and position and queue a
        /// rotation update; events for untracked ids are ignored.
        /// </summary>
        private async Task HandleTuioObjectUpdatedAsync(Tuio11Object e)
        {
            await this.EnsureTuioWorkspaceUpToDateAsync();
            int id = (int)e.SymbolId;
            if (!this._activeTuioPucks.TryGetValue(id, out TuioPuckState state))
                return;
            state.LastAngleRadians = e.Angle;
            state.LastPosition = e.Position;
            await this.QueueRotationUpdateAsync(state, id, e.Angle, e.Position);
        }

        private async Task HandleTuioObjectRemovedAsync(Tuio11Object e)
        {
            await this.EnsureTuioWorkspaceUpToDateAsync();
            int puckId = (int)e.SymbolId;
            // A stored SessionId of 0 matches any session. Otherwise a removal from another
            // session is ignored, so with a stored session 12 a late removal for session 11 cannot
            // take away a puck that was put back.
            if (!this._activeTuioPucks.TryGetValue(puckId, out TuioPuckState state) || state.SessionId != 0L &&
                (long)e.SessionId != state.SessionId)
                return;
            await this.ScheduleTuioPuckRemovalAsync(puckId, state);
        }

        /// <summary>
        /// The base content list is reset and refilled from the config at BaseZTier.
        /// MaxBaseContentZ starts at BaseZTier truncated to int and is raised to the highest
        /// rounded BaseZTier + ZOffset. For BaseZTier 10 with offsets 0, 2.4 and 2.6 that gives 10,
        /// 12 and 13, so the value ends at 13.
        /// </summary>
        private async Task ApplyBaseContentAsync(TuioPuckState state, Vector2 tuioPosition, int puckId)
        {
            state.BaseContent.Clear();
            if (state.Config?.BaseContent == null)
                return;
            List<TuioContentInstance> instances =
                await this.SpawnContentAsync(state.Config.BaseContent, tuioPosition, state.BaseZTier, true);
            state.BaseContent.AddRange(instances);
            string label = this.BuildTuioContentSpinnerLabel(puckId, state.Config.BaseContent, null);
            if (!string.IsNullOrWhiteSpace(label))
                this.UpdateTuioSpinnerMessage(label);
            state.MaxBaseContentZ = (int)state.BaseZTier;
            foreach (TuioContentInstance instance in instances)
            {
                int roundedZ = (int)Math.Round(state.BaseZTier + instance.ZOffset);
                if (roundedZ > state.MaxBaseContentZ)
                    state.MaxBaseContentZ = roundedZ;
            }
        }

        private async Task ApplyRotationContentAsync(TuioPuckState state, double angleRadians, Vector2 tuioPosition,
            int puckId)
        {
            // An empty or missing mapping list returns early, so pucks without rotation content
            // never touch RotationContent.
            if (state.Config?.RotationMappings == null || state.Config.RotationMappings.Count == 0)
                return;
            // The angle is converted from radians to degrees for GetBucketIndex; an index outside
            // the mapping list leaves the current rotation content as it is.
            double angleDegrees = angleRadians * (180.0 / Math.PI);
            int bucket = this.GetBucketIndex(state.Config, angleDegrees);
            if (bucket < 0 || bucket >= state.Config.RotationMappings.Count)
                return;
            // When the bucket is unchanged, the current content is kept as long as every instance
            // still exists in the scatter view. If any of them has gone, for example closed by the
            // user, the bucket's content is spawned again.
            if (bucket == state.CurrentRotationBucket && state.RotationContent.Count > 0)
            {
                bool instancesStillValid = true;
                foreach (TuioContentInstance rotationContent in state.RotationContent)
                {
                    if (this.FindScatterItemByViewModelId(rotationContent.ViewModelId) == null)
                    {
                        instancesStillValid = false;
                        break;
                    }
                }
                if (instancesStillValid)
                    return;
            }
            // The old rotation content is removed before the new bucket is recorded. When the
            // mapping has no content, the bucket is still stored and nothing is shown.
            await this.RemoveContentInstancesAsync(state.RotationContent);
            state.RotationContent.Clear();
            RotationMapping mapping = state.Config.RotationMappings[bucket];
            state.CurrentRotationBucket = bucket;
            if (mapping?.Content == null)
                return;
            // Rotation content starts one z level above the highest base item, so it is drawn on
            // top of the base content.
            double rotationBaseZ = (double)(state.MaxBaseContentZ + 1);
            List<TuioContentInstance> instances = await this.SpawnContentAsync(mapping.Content, tuioPosition, rotationBaseZ, true);
            if (instances.Count > 0)
            {
                // Negative offsets are shifted so that the lowest one becomes 0: offsets -2, 0 and
                // 1 become 0, 2 and 3. Each instance is rebuilt with the same ViewModelId and
                // IsWebcam.
                double minZOffset = instances.Min<TuioContentInstance>(x => x.ZOffset);
                if (minZOffset < 0.0)
                {
                    for (int index = 0; index < instances.Count; ++index)
                    {
                        TuioContentInstance instance = instances[index];
                        double zOffset = instance.ZOffset - minZOffset;
                        bool isWebcam = instance.IsWebcam;
                        Guid viewModelId = instance.ViewModelId;
                        instances[index] =
                            new TuioContentInstance()
                            {
                                ViewModelId = viewModelId, ZOffset = zOffset, IsWebcam = isWebcam
                            };
                    }
                }
                // The offsets are then re-expressed relative to BaseZTier. With BaseZTier 10 and
                // MaxBaseContentZ 13, rotationBaseZ is 14 and the adjustment is 4, so 0, 2 and 3
                // become 4, 6 and 7.
                double adjustment = rotationBaseZ - state.BaseZTier;
                if (Math.Abs(adjustment) > double.Epsilon)
                {
                    for (int index = 0; index < instances.Count; ++index)
                    {
                        TuioContentInstance instance = instances[index];
                        double zOffset = instance.ZOffset + adjustment;
                        bool isWebcam = instance.IsWebcam;
                        Guid viewModelId = instance.ViewModelId;
                        instances[index] =
                            new TuioContentInstance()
                            {
                                ViewModelId = viewModelId, ZOffset = zOffset, IsWebcam = isWebcam
                            };
                    }
                }
                // The items are captured again against BaseZTier with the adjusted offsets, which
                // places them at the same z as the capture at rotationBaseZ done inside
                // SpawnContentAsync.
                await this.CaptureScatterItemsAsync(instances, state.BaseZTier);
            }
            state.RotationContent.AddRange(instances);
            string label = this.BuildTuioContentSpinnerLabel(puckId, mapping.Content, null);
            if (string.IsNullOrWhiteSpace(label))
                return;
            this.UpdateTuioSpinnerMessage(label);
        }

        /// <summary>
        /// Null content gives an empty list. A layout can produce any number of instances, while
        /// media produces at most one. Every spawned instance is then captured at baseZ plus its
        /// own offset before the list is returned.
        /// </summary>
        private async Task<List<TuioContentInstance>> SpawnContentAsync(TuioContentDefinition content,
            Vector2 tuioPosition, double baseZ, bool scaleToFitScatterView = false)
        {
            List<TuioContentInstance> instances = new List<TuioContentInstance>();
            if (content == null)
                return instances;
            if (StageView.IsLayoutContent(content))
            {
                List<TuioContentInstance> layoutInstances = await this.SpawnLayoutContentAsync(content, baseZ);
                instances.AddRange(layoutInstances);
            }
            else
            {
                TuioContentInstance mediaInstance =
                    await this.SpawnMediaContentAsync(content, tuioPosition, baseZ,
                        scaleToFitScatterView);
                if (mediaInstance != null)
                    instances.Add(mediaInstance);
            }
            await this.CaptureScatterItemsAsync(instances, baseZ);
            return instances;
        }

        /// <summary>
        /// A null check is included, so null content is never treated as a layout and goes down the
        /// media branch, which SpawnContentAsync has already guarded against null.
        /// </summary>
        private static bool IsLayoutContent(TuioContentDefinition content)
        {
            return content != null && TuioContentDefinitionTypes.IsLayout(content.ContentType);
        }
    }
}
