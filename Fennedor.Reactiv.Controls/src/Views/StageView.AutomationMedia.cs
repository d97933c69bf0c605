/*
 * Handles automation add and remove events for the stage, plus pointer presses on it. Add and
 * remove each wait on `_automationGate`, so only one runs at a time. Add looks up the
 * configuration for the event's ID and keeps a per-ID `AutomationContentState` in
 * `_automationContentStates`, guarded by `_automationStateLock`. It spawns base content once, then
 * swaps, clears or keeps sub content according to the requested sub-ID. Remove detaches that state
 * and deletes every tracked instance. A pointer press records the toolbar position and releases
 * any held library item; a touch hold over empty stage shows the toolbar and either a hint or a
 * mirror cast.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Media.Animation;
using System.Drawing;
using System.Numerics;
using System.Reactive.Subjects;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

using TuioNet;
using TuioNet.Common;
using TuioNet.Tuio11;

using Splat;

using Fennedor.Core;
using Fennedor.Core.Helpers;
using Fennedor.Core.Models;
using Fennedor.Input;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.Scatter;
using Fennedor.Reactiv.Controls.Helpers;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.WindowsServices;
using Fennedor.Reactiv.Services;
using MilaFen.Core.Models;
using MilaFen.Core.Services;
using CefSharp;
using ReactiveUI;
using Point = System.Windows.Point;
using Matrix = System.Windows.Media.Matrix;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for StageView.xaml
    /// </summary>
    public partial class StageView : UserControl, IWorkArea, IViewFor<StageViewModel>
    {
        /// <summary>
        /// Handles automation add for independent IPC automation media playback.
        /// Sub-ID controls which content to display alongside base content.
        /// </summary>
        internal async Task HandleAutomationMediaAddedAsync(MediaEvent automationEvent, bool gateAlreadyHeld = false, bool ignoreClearOnStart = false)
        {
            // `ownsGate` records whether this call took the gate itself, so the finally block
            // never releases a gate the caller holds when `gateAlreadyHeld` is true.
            bool ownsGate = false;
            if (!gateAlreadyHeld)
            {
                ownsGate = await TryWaitAutomationGateAsync(
                    _automationGate,
                    $"HandleAutomationMediaAddedAsync(id={automationEvent?.Id}, subId={automationEvent?.SubId})");
                // A failed wait returns before the spinner starts and before the try block, so
                // nothing is released.
                if (!ownsGate)
                {
                    return;
                }
            }

            // The spinner text has three forms: null event, no sub-ID, or with sub-ID. For
            // example, Id 4 with SubId 2 gives "Automation ADD ID:4 SubId:2".
            var automationMessage = automationEvent != null
                ? automationEvent.SubId == null
                    ? $"Automation ADD ID:{automationEvent.Id}"
                    : $"Automation ADD ID:{automationEvent.Id} SubId:{automationEvent.SubId.Value}"
                : "Automation ADD (null event)";

            // The spinner starts here and `EndTuioSpinner` in the finally block pairs with it on
            // every exit, including each early return below.
            BeginTuioSpinner(automationMessage);

            try
            {
                var configById = MediaLookupService.GetConfigById(automationEvent.Id);
                // An unknown ID shows a message and returns before any state entry is created for
                // it.
                if (configById == null)
                {
                    ShowTuioDebugMessage($"Automation ID:{automationEvent.Id} not found in configuration");
                    return;
                }

                bool stateCreated = false;
                AutomationContentState state;
                // Lookup-or-create happens under the lock. `stateCreated` is true only for the
                // call that made the entry, which limits ClearOnStart to the first add of an ID.
                lock (_automationStateLock)
                {
                    if (!_automationContentStates.TryGetValue(automationEvent.Id, out state))
                    {
                        state = new AutomationContentState { Id = automationEvent.Id };
                        _automationContentStates[automationEvent.Id] = state;
                        stateCreated = true;
                    }
                }

                // A dirty state drops all tracked instances and the sub-ID. `BaseInstances` is
                // then empty, so base content is spawned again further down.
                if (state.IsDirty)
                {
                    // Previous dirty state is invalid; start from a clean tracking state.
                    state.BaseInstances.Clear();
                    state.SubInstances.Clear();
                    state.CurrentSubId = null;
                    state.IsDirty = false;
                }

                // On the first add of an ID with ClearOnStart, unless the caller passes
                // `ignoreClearOnStart`, tracking for every other ID is dropped and only this entry
                // is kept. The whole stage is then cleared before spawning.
                if (!ignoreClearOnStart && stateCreated && configById.ClearOnStart)
                {
                    lock (_automationStateLock)
                    {
                        _automationContentStates.Clear();
                        _automationContentStates[automationEvent.Id] = state;
                    }

                    await ClearEntireStageAsync();
                }

                // Base and sub content both spawn at this normalized stage centre.
                Vector2 spawnPosition = new Vector2(0.5f, 0.5f);

                // Tracking counts as stale if any tracked base entry is null or its view model ID
                // has no scatter item on the canvas.
                if (configById.BaseContent != null && state.BaseInstances.Count > 0)
                {
                    bool trackedBaseInstancesPresent = true;
                    foreach (var baseInstance in state.BaseInstances)
                    {
                        if (baseInstance == null)
                        {
                            trackedBaseInstancesPresent = false;
                            break;
                        }

                        if (FindScatterItemByViewModelId(baseInstance.ViewModelId) == null)
                        {
                            trackedBaseInstancesPresent = false;
                            break;
                        }
                    }

                    if (!trackedBaseInstancesPresent)
                    {
                        // `gateAlreadyHeld` is passed as true because the gate is already held,
                        // either by this call or by its caller.
                        await InvalidateAutomationStateAsync(
                                automationEvent.Id,
                                state,
                                "Tracked base instance missing on canvas",
                                gateAlreadyHeld: true);
                    }
                }

                // Base content is spawned only when the configuration defines it and nothing is
                // tracked. Repeated adds of the same ID therefore leave the existing base in
                // place.
                bool addBase = configById.BaseContent != null && state.BaseInstances.Count == 0;
                if (addBase)
                {
                    var baseInstances = await SpawnAutomationContentAsync(configById.BaseContent, spawnPosition);
                    state.BaseInstances.AddRange(baseInstances);
                }

                SubIdMapping subMapping = null;
                ContentDefinition selectedSubContent = null;
                int? desiredSubId = null;

                if (automationEvent.SubId != null && configById.SubIdMappings?.Count > 0)
                {
                    // The first mapping whose SubId matches wins; later duplicates are ignored.
                    subMapping = configById.SubIdMappings.FirstOrDefault(m => m.SubId == automationEvent.SubId.Value);
                    if (subMapping != null)
                    {
                        desiredSubId = subMapping.SubId;
                        selectedSubContent = subMapping.Content;
                    }
                }

                // `hasCurrentSub` is true if sub instances are tracked, or if a current sub-ID is
                // set. Worked cases: current 2 and request 2 gives sameSub, and nothing changes.
                // Current 2 and request 3 gives swapSub. Current 2 and no request gives clearSub.
                // No current and no request gives neither.
                bool hasCurrentSub = state.SubInstances.Count > 0 || state.CurrentSubId != null;
                bool hasRequestedSub = automationEvent.SubId != null;

                bool sameSub = hasRequestedSub
                            && state.CurrentSubId != null
                            && desiredSubId != null
                            && state.CurrentSubId.Value == desiredSubId.Value;

                bool clearSub = !hasRequestedSub && hasCurrentSub;
                bool swapSub = hasRequestedSub && !sameSub;

                // An unmapped sub-ID returns here, after any base spawn above. That base stays
                // tracked and the current sub is left unchanged.
                if (hasRequestedSub && subMapping == null)
                {
                    ShowTuioDebugMessage(
                        $"Automation ID:{automationEvent.Id} SubId:{automationEvent.SubId.Value} not found in configuration");
                    return;
                }

                // The spinner text is refined to name the action. A same-sub add without a base
                // spawn keeps the initial text.
                if (addBase && hasRequestedSub)
                {
                    UpdateTuioSpinnerMessage($"Automation ADD ID:{automationEvent.Id} SubId:{automationEvent.SubId.Value} (base + sub)");
                }
                else if (addBase)
                {
                    UpdateTuioSpinnerMessage($"Automation ADD ID:{automationEvent.Id} (base)");
                }
                else if (swapSub && hasRequestedSub)
                {
                    var prevSubText = state.CurrentSubId == null ? "none" : state.CurrentSubId.Value.ToString();
                    UpdateTuioSpinnerMessage(
                        $"Automation ADD ID:{automationEvent.Id} SubId:{prevSubText}->{automationEvent.SubId.Value} (swap sub)");
                }
                else if (clearSub)
                {
                    UpdateTuioSpinnerMessage($"Automation ADD ID:{automationEvent.Id} (clear sub)");
                }

                if (swapSub || clearSub)
                {
                    // The list is copied and tracking is cleared before the removal is awaited, so
                    // the state already shows no sub while removal runs.
                    var subToRemove = state.SubInstances.ToList();
                    state.SubInstances.Clear();
                    state.CurrentSubId = null;

                    if (subToRemove.Count > 0)
                    {
                        await RemoveContentInstancesAsync(subToRemove);
                    }
                }

                if (swapSub && selectedSubContent != null)
                {
                    // The sub layer starts one above the highest base z-index. Each base uses the
                    // live Panel z-index when its item is on the canvas, otherwise its rounded
                    // tracked ZOffset. For example, bases at 3 and 5 give 6. With no bases, -1 + 1
                    // gives 0.
                    double maxBaseZOffset = -1d;
                    if (state.BaseInstances != null && state.BaseInstances.Count > 0)
                    {
                        for (var i = 0; i < state.BaseInstances.Count; i++)
                        {
                            var baseInstance = state.BaseInstances[i];
                            if (baseInstance == null)
                            {
                                continue;
                            }

                            var baseItem = FindScatterItemByViewModelId(baseInstance.ViewModelId);
                            var baseZOffset = baseItem != null
                                ? Panel.GetZIndex(baseItem)
                                : (int)Math.Round(baseInstance.ZOffset);
                            if (baseZOffset > maxBaseZOffset)
                            {
                                maxBaseZOffset = baseZOffset;
                            }
                        }
                    }

                    double subZOffset = maxBaseZOffset + 1d;
                    // A negative result is clamped. For example, a base at -4 gives -3, which
                    // becomes 0.
                    if (subZOffset < 0)
                    {
                        subZOffset = 0;
                    }

                    var subInstances = await SpawnAutomationContentAsync(
                            selectedSubContent,
                            spawnPosition,
                            subZOffset);
                    if (subInstances != null && subInstances.Count > 0)
                    {
                        // Null entries count as 0 here. If the lowest sub ZOffset is negative, all
                        // sub offsets are shifted up so the lowest becomes 0; for example, -2, 0,
                        // 1 become 0, 2, 3. The items are then recaptured at `subZOffset`.
                        double minSubZOffset = subInstances.Min(x => x != null ? x.ZOffset : 0d);
                        if (minSubZOffset < 0d)
                        {
                            for (var i = 0; i < subInstances.Count; i++)
                            {
                                var subInstance = subInstances[i];
                                if (subInstance != null)
                                {
                                    subInstance.ZOffset -= minSubZOffset;
                                }
                            }

                            await CaptureScatterItemsAsync(subInstances, subZOffset);
                        }
                    }

                    // Storing the instances and sub-ID lets a repeat of the same sub-ID be
                    // recognised as sameSub.
                    state.SubInstances.AddRange(subInstances);
                    state.CurrentSubId = desiredSubId;
                }

                // Repair z-order stacking if any automation item ended up with a gap.
                try
                {
                    // Repair runs on every add that gets past the early returns, whether or not
                    // anything was spawned.
                    await RepairStageZIndexesContiguousAsync();
                }
                catch { /* z-index repair must not crash automation */ }

                // The completion text appends the sub-ID when present and the description when it
                // is not blank. For example: "Automation ADD ID:4 SubId:2 - Lobby".
                string optimizedMessage = $"Automation ADD ID:{automationEvent.Id}";
                if (automationEvent.SubId != null)
                    optimizedMessage += $" SubId:{automationEvent.SubId.Value}";
                if (!string.IsNullOrWhiteSpace(configById.Description))
                    optimizedMessage += $" - {configById.Description}";
                ShowTuioDebugMessage(optimizedMessage);
                configById = null;
                state = null;
                spawnPosition = default;
                selectedSubContent = null;
                desiredSubId = null;
            }
            finally
            {
                // The spinner ends on every path, and the gate is released only when this call
                // acquired it.
                EndTuioSpinner();
                if (!gateAlreadyHeld && ownsGate)
                {
                    _automationGate.Release();
                }
            }
        }

        /// <summary>
        /// Removes automation content spawned by the given automation ID.
        /// Clears all spawned instances and resets tracking state.
        /// </summary>
        internal async Task HandleAutomationMediaRemovedAsync(MediaEvent automationEvent)
        {
            // Remove waits on the same gate as add, so it cannot interleave with a spawn or swap
            // in progress.
            if (!await TryWaitAutomationGateAsync(
                    _automationGate,
                    $"HandleAutomationMediaRemovedAsync(id={automationEvent?.Id})"))
            {
                return;
            }

            AutomationContentState state = null;
            BeginTuioSpinner($"Automation REMOVE ID:{automationEvent?.Id}");

            try
            {
                state = DetachAutomationState(automationEvent.Id);
                // If there is no tracked state for the ID, the call ends with no removal; the
                // finally block still ends the spinner and releases the gate.
                if (state == null)
                {
                    return;
                }

                // Base and sub instances are removed together in a single call.
                var allInstances = state.BaseInstances.Concat(state.SubInstances).ToList();
                await RemoveContentInstancesAsync(allInstances);

                ShowTuioDebugMessage($"Automation REMOVE ID:{automationEvent.Id}");
            }
            finally
            {
                EndTuioSpinner();
                // The gate was always acquired on this path, so it is released unconditionally.
                _automationGate.Release();
            }
        }

        /// <summary>
        /// Handles a pointer press on the stage: records the toolbar position, releases any held media
        /// item and, on a touch hold over empty stage space, shows the toolbar and a hint or starts casting.
        /// </summary>
        private async void HandleStagePointerDown(ReactivPointerArgs e)
        {
            // Slot 0 of the toolbar arrays takes this press's position and timestamp, and the
            // right-button flag is reset.
            Point position = e.GetPosition(this);
            this.toolbarPositionArray[0] = position;
            this.toolbarTimeArray[0] = e.Timestamp;
            this.mState.RightMouseButtonWasDown = false;

            LibraryViewModel libraryViewModel = AppInfo.Instance.CurrentLibraryVM;
            // A held library item is released on every press, before any of the early returns.
            if (libraryViewModel?.CurrentHeldMediaItem != null)
            {
                libraryViewModel.CurrentHeldMediaItem.IsHeld = false;
            }

            AnnotationViewModel annotationViewModel = this.ViewModel?.PitchCameraBackground?.AnnotationViewModel;
            // Without an annotation view model, handling stops before `isPointerDown` is set.
            if (annotationViewModel == null)
            {
                return;
            }

            this.isPointerDown = true;

            // A mouse press shows the toolbar at once and skips the touch-hold path.
            if (e.PointerType == ReactivPointerArgs.EventType.Mouse)
            {
                ShowToolbar(false);
                return;
            }

            DisplaySettingsViewModel displaySettings = Locator.Current.GetService<DisplaySettingsViewModel>();
            // Casting availability is read before the hold wait and used after it.
            bool castingActive = displaySettings != null && displaySettings.DisplayCastingActive();

            Window window = Window.GetWindow(this);
            if (window == null)
            {
                return;
            }

            Point windowPosition = e.GetPosition(window);
            // The press point is converted into the scatter canvas's coordinates. Hitting a
            // scatter item, or being in annotation edit mode, ends handling, so only holds on
            // empty stage go further.
            if (ReactivHitTestHelper.CheckCanvasChildHit<ScatterViewItem>(
                    window.TranslatePoint(windowPosition, PART_ScatterView.MainCanvas),
                    PART_ScatterView.MainCanvas)
                || annotationViewModel.EditMode)
            {
                return;
            }

            // The previous press's hold token is cancelled and disposed before a new one is
            // created, so only the latest press's hold check stays uncancelled.
            this.touchHoldCancelationToken?.Cancel();
            this.touchHoldCancelationToken?.Dispose();
            this.touchHoldCancelationToken = null;
            this.touchHoldCancelationToken = new CancellationTokenSource();

            bool held = await this.touchHoldService?.CheckSingleTouchHold(this, e, this.touchHoldCancelationToken.Token, 1d);
            // Handling goes on only when the hold check returns true.
            if (!held)
            {
                return;
            }

            ShowToolbar(false);

            // After the toolbar is shown, a pointer over the scatter view stops handling before
            // any casting logic.
            if (PART_ScatterView.IsMouseOver)
            {
                return;
            }

            // The condition reduces to: the toolbar is not moving, and either pins are not
            // released or edit mode is off.
            if ((!annotationViewModel.IsToolBarMoving && !annotationViewModel.PinsReleased)
                || (!annotationViewModel.IsToolBarMoving && !annotationViewModel.EditMode))
            {
                // Overlay messages are placed at the press point relative to the parent element.
                Point parentPosition = e.GetPosition(this.Parent as FrameworkElement);
                Point messagePosition = new Point(parentPosition.X, parentPosition.Y);
                HelpOverlayViewModel helpOverlay = Locator.Current.GetService<HelpOverlayViewModel>();

                // Without active casting, only the "casting unavailable" hint is shown.
                if (!castingActive)
                {
                    helpOverlay?.ShowMessage(HelpOverlayVisEnum.CastingUnavailable, false, messagePosition.X, messagePosition.Y, 1000, 20d, 1d);
                    return;
                }

                ThrowToCastController throwToCast = Locator.Current.GetService<ThrowToCastController>();
                // A mirror cast starts from this pointer ID only when the controller exists and is
                // not already active. `justHeldToScreenCast` is then set.
                if (throwToCast != null && !throwToCast.Active)
                {
                    throwToCast.IsMirror = true;
                    throwToCast.SetStart(e.Id, messagePosition);
                    this.justHeldToScreenCast = true;
                    helpOverlay?.ShowMessage(HelpOverlayVisEnum.CastingStarted, false, messagePosition.X, messagePosition.Y, 1000, 20d, 1d);
                }
            }
        }
    }
}
