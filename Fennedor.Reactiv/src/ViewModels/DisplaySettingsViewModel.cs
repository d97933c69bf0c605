/*
 * Backs a display-layout settings panel that assigns connected monitors to one primary slot and
 * five cast slots (left, top-left, top, top-right, right), keeps those slots in step with the
 * saved PlayerSettings, and reacts when Windows reports a monitor change. Connected monitors live
 * in one SourceList, and DynamicData derives two UI-bound, Id-sorted collections from it: all
 * displays, and the ones not placed in a slot. One subscription per slot keeps a display in at
 * most one slot and sets that slot's select-message and remove-button flags.
 * ReloadDisplaysFromSettings rebuilds list and slots from the saved settings at construction and
 * on each activation, SaveScreenSettings writes the slots back, and the DisplaySettingsChanged
 * handler re-matches existing displays to the current screens. Commands, drag and drop and the
 * enable toggle all end in setting a slot's Display, so the slot subscriptions do the bookkeeping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using GongSolutions.Wpf.DragDrop;
using Microsoft.Win32;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Interfaces;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services.Licensing;

namespace Fennedor.Reactiv.ViewModels;
/// <summary>
/// Also acts as the drop target for dragged displays and as a ReactiveUI activatable view model.
/// Each slot view model is given this instance when it is created.
/// </summary>
public class DisplaySettingsViewModel : SettingsSelectionBase, IDropTarget, IActivatableViewModel
{
    /// <summary>
    /// Guards Dispose so the teardown runs once; base.Dispose still runs on every call.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// The single mutable list of connected displays. Every add, remove and clear goes through it,
    /// and both bound collections below are derived from it.
    /// </summary>
    private SourceList<DisplayViewModel> connectedDisplaySource;
    /// <summary>
    /// Read-only, Id-sorted view of every connected display. Bind assigns it when the constructor
    /// subscribes, and updates arrive on the UI thread.
    /// </summary>
    private ReadOnlyObservableCollection<DisplayViewModel> connectedDisplays;
    /// <summary>
    /// Same kind of view, limited to displays whose Allocation is None when they pass through the
    /// filter.
    /// </summary>
    private ReadOnlyObservableCollection<DisplayViewModel> unusedDisplays;
    /// <summary>
    /// Backs CastCount. ToProperty assigns it in the constructor, so CastCount cannot be read
    /// before that point.
    /// </summary>
    private ObservableAsPropertyHelper<int> castCount;
    private bool useMultiMon;
    private bool enableDisplaySettings;
    /// <summary>
    /// Each slot has a pair of flags, a select message and a remove button, which the slot
    /// subscriptions keep opposite: an empty slot shows the message and a filled slot shows the
    /// button.
    /// </summary>
    private bool topSelectDisplayMessageVisible;
    private bool topLeftSelectDisplayMessageVisible;
    private bool topRightSelectDisplayMessageVisible;
    private bool leftSelectDisplayMessageVisible;
    private bool rightSelectDisplayMessageVisible;
    private bool primarySelectDisplayMessageVisible;
    private bool topRemoveDisplayVisible;
    private bool topLeftRemoveDisplayVisible;
    private bool topRightRemoveDisplayVisible;
    private bool leftRemoveDisplayVisible;
    private bool rightRemoveDisplayVisible;
    private bool primaryRemoveDisplayVisible;
    /// <summary>
    /// Collects the subscriptions, commands, slot view models and the source list so Dispose can
    /// release them together.
    /// </summary>
    private CompositeDisposable disposables = new CompositeDisposable();

    /// <summary>
    /// Parameterless path for the designer; it builds against a fresh PlayerSettings.
    /// </summary>
    [Obsolete("For designer use only")]
    public DisplaySettingsViewModel() : this(new PlayerSettings())
    {
    }

    /// <summary>
    /// The order of steps matters: collections first, then slots, then the load from settings, then
    /// subscriptions. This way the initial load sets slot values before any slot handler or the
    /// EnableDisplaySettings reaction exists.
    /// </summary>
    public DisplaySettingsViewModel(PlayerSettings playerSettings) : base(playerSettings, "DisplayLayout", "DisplayLayout", true)
    {
        // Initialize display collections
        connectedDisplaySource = new SourceList<DisplayViewModel>().DisposeWith(disposables);
        // Both pipelines below subscribe to this connection. Each gets the current items first and
        // then every later change.
        IObservable<IChangeSet<DisplayViewModel>> connection = connectedDisplaySource!.Connect();
        // DisplaySettingsComparer orders by Id. ObserveOn moves each change onto the UI thread
        // before Bind writes into the collection that views observe.
        connection.Sort(new DisplaySettingsComparer())
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(out connectedDisplays)
            .Subscribe()
            .DisposeWith(disposables);
        // The filter selects by Allocation, so a display shows up here only while it is not placed
        // in any slot.
        connection.Filter(x => x.Allocation == DisplayAllocation.None)
            .Sort(new DisplaySettingsComparer())
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(out unusedDisplays)
            .Subscribe()
            .DisposeWith(disposables);

        // Display casting chain
        Primary = new DisplayPrimaryScreenViewModel(this, nameof(AppResources.Primary_Heading), nameof(AppResources.Primary_Text)).DisposeWith(disposables);
        // All five cast slots pass 1 and the same heading key; only the text key differs by
        // position.
        CastLeft = new DisplayCastScreenViewModel(this, 1, nameof(AppResources.Cast1_Heading), nameof(AppResources.CastLeft_Text)).DisposeWith(disposables);
        CastTopLeft = new DisplayCastScreenViewModel(this, 1, nameof(AppResources.Cast1_Heading), nameof(AppResources.CastTopLeft_Text)).DisposeWith(disposables);
        CastTop = new DisplayCastScreenViewModel(this, 1, nameof(AppResources.Cast1_Heading), nameof(AppResources.CastTop_Text)).DisposeWith(disposables);
        CastTopRight = new DisplayCastScreenViewModel(this, 1, nameof(AppResources.Cast1_Heading), nameof(AppResources.CastTopRight_Text)).DisposeWith(disposables);
        CastRight = new DisplayCastScreenViewModel(this, 1, nameof(AppResources.Cast1_Heading), nameof(AppResources.CastRight_Text)).DisposeWith(disposables);

        // Subscriptions

        UseMultiMon = AppInfo.Instance.UseMultiMon;
        // The diagonal slots (top-left and top-right) are offered only when multi-monitor is on
        // and the wall SKU flag is set.
        UseDiagonalCastTargets = UseMultiMon && AppInfo.Instance.IsWallSku;
        var licensingService = Splat.Locator.Current.GetService<LicensingService>();
        // Blocked only when diagonals are offered, the licensing service resolves, and it reports
        // CanRunSuite as false. If no licensing service is registered, nothing is blocked.
        DiagonalCastsFreemiumBlocked = UseDiagonalCastTargets && licensingService != null && !licensingService.CanRunSuite;
        // An unset (null) setting counts as disabled.
        EnableDisplaySettings = playerSettings!.EnableDisplaySettings ?? false;
        // Runs before the slot subscriptions exist. When they subscribe, WhenAnyValue emits each
        // slot's current value at once, so the visibility flags start out matching what this load
        // produced.
        ReloadDisplaysFromSettings();

        // This is a static event, so the handler keeps this instance reachable until Dispose
        // detaches it.
        SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;

        // Counts the filled cast slots; the primary is not counted. Example: with left and top
        // filled and the other three null, the count is 2, published through CastCount on the UI
        // thread.
        this.WhenAnyValue(x => x.CastLeft!.Display, x => x.CastTopLeft!.Display, x => x.CastTop!.Display, x => x.CastTopRight!.Display, x => x.CastRight!.Display, (left, topLeft, top, topRight, right) =>
        {
            int count = 0;
            if (left != null)
                count++;
            if (topLeft != null)
                count++;
            if (top != null)
                count++;
            if (topRight != null)
                count++;
            if (right != null)
                count++;
            return count;
        })
            .ObserveOn(RxApp.MainThreadScheduler)
            .ToProperty(this, x => x.CastCount, out castCount)
            .DisposeWith(disposables);

        // Skip(1) drops the value WhenAnyValue emits on subscribe, so only later toggles run
        // ProcessEnableCommand. Subscribe takes an Action, so the pipeline does not wait for the
        // awaited work to finish.
        this.WhenAnyValue(x => x.EnableDisplaySettings)
            .Skip(1)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(async x => await ProcessEnableCommand(x))
            .DisposeWith(disposables);

        // Enforces one slot per display: choosing a display for the primary clears it from every
        // cast slot. Choosing the IsNone entry empties the slot instead, which re-enters this
        // handler with null and shows the select message.
        this.WhenAnyValue(x => x.Primary!.Display)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x =>
            {
                if (x != null)
                {
                    if (x.IsNone)
                    {
                        Primary!.Display = null;
                    }
                    else
                    {
                        // Clearing another slot fires that slot's own handler, which returns its
                        // flags to the empty state.
                        if (CastLeft?.Display == x)
                            CastLeft.Display = null;
                        if (CastTop?.Display == x)
                            CastTop.Display = null;
                        if (CastTopLeft?.Display == x)
                            CastTopLeft.Display = null;
                        if (CastTopRight?.Display == x)
                            CastTopRight.Display = null;
                        if (CastRight?.Display == x)
                            CastRight.Display = null;
                        PrimarySelectDisplayMessageVisible = false;
                        PrimaryRemoveDisplayVisible = true;
                    }
                }
                else
                {
                    PrimarySelectDisplayMessageVisible = true;
                    PrimaryRemoveDisplayVisible = false;
                }
            })
            .DisposeWith(disposables);

        // Same pattern for the left slot. It also clears the primary, so putting the primary's
        // display here leaves the primary empty.
        this.WhenAnyValue(x => x.CastLeft!.Display)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x =>
            {
                if (x != null)
                {
                    if (x.IsNone)
                    {
                        CastLeft!.Display = null;
                    }
                    else
                    {
                        if (Primary?.Display == x)
                            Primary.Display = null;
                        if (CastTop?.Display == x)
                            CastTop.Display = null;
                        if (CastTopLeft?.Display == x)
                            CastTopLeft.Display = null;
                        if (CastTopRight?.Display == x)
                            CastTopRight.Display = null;
                        if (CastRight?.Display == x)
                            CastRight.Display = null;
                        LeftSelectDisplayMessageVisible = false;
                        LeftRemoveDisplayVisible = true;
                    }
                }
                else
                {
                    LeftSelectDisplayMessageVisible = true;
                    LeftRemoveDisplayVisible = false;
                }
            })
            .DisposeWith(disposables);

        // Same exclusivity and flag logic for the top slot.
        this.WhenAnyValue(x => x.CastTop!.Display)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x =>
            {
                if (x != null)
                {
                    if (x.IsNone)
                    {
                        CastTop!.Display = null;
                    }
                    else
                    {
                        if (Primary?.Display == x)
                            Primary.Display = null;
                        if (CastLeft?.Display == x)
                            CastLeft.Display = null;
                        if (CastTopLeft?.Display == x)
                            CastTopLeft.Display = null;
                        if (CastRight?.Display == x)
                            CastRight.Display = null;
                        if (CastTopRight?.Display == x)
                            CastTopRight.Display = null;
                        TopSelectDisplayMessageVisible = false;
                        TopRemoveDisplayVisible = true;
                    }
                }
                else
                {
                    TopSelectDisplayMessageVisible = true;
                    TopRemoveDisplayVisible = false;
                }
            })
            .DisposeWith(disposables);

        // Same exclusivity and flag logic for the top-left diagonal slot.
        this.WhenAnyValue(x => x.CastTopLeft!.Display)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x =>
            {
                if (x != null)
                {
                    if (x.IsNone)
                    {
                        CastTopLeft!.Display = null;
                    }
                    else
                    {
                        if (Primary?.Display == x)
                            Primary.Display = null;
                        if (CastLeft?.Display == x)
                            CastLeft.Display = null;
                        if (CastTop?.Display == x)
                            CastTop.Display = null;
                        if (CastTopRight?.Display == x)
                            CastTopRight.Display = null;
                        if (CastRight?.Display == x)
                            CastRight.Display = null;
                        TopLeftSelectDisplayMessageVisible = false;
                        TopLeftRemoveDisplayVisible = true;
                    }
                }
                else
                {
                    TopLeftSelectDisplayMessageVisible = true;
                    TopLeftRemoveDisplayVisible = false;
                }
            })
            .DisposeWith(disposables);

        // Same exclusivity and flag logic for the top-right diagonal slot.
        this.WhenAnyValue(x => x.CastTopRight!.Display)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x =>
            {
                if (x != null)
                {
                    if (x.IsNone)
                    {
                        CastTopRight!.Display = null;
                    }
                    else
                    {
                        if (Primary?.Display == x)
                            Primary.Display = null;
                        if (CastLeft?.Display == x)
                            CastLeft.Display = null;
                        if (CastTopLeft?.Display == x)
                            CastTopLeft.Display = null;
                        if (CastTop?.Display == x)
                            CastTop.Display = null;
                        if (CastRight?.Display == x)
                            CastRight.Display = null;
                        TopRightSelectDisplayMessageVisible = false;
                        TopRightRemoveDisplayVisible = true;
                    }
                }
                else
                {
                    TopRightSelectDisplayMessageVisible = true;
                    TopRightRemoveDisplayVisible = false;
                }
            })
            .DisposeWith(disposables);

        // Same exclusivity and flag logic for the right slot.
        this.WhenAnyValue(x => x.CastRight!.Display)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x =>
            {
                if (x != null)
                {
                    if (x.IsNone)
                    {
                        CastRight!.Display = null;
                    }
                    else
                    {
                        if (Primary?.Display == x)
                            Primary.Display = null;
                        if (CastLeft?.Display == x)
                            CastLeft.Display = null;
                        if (CastTop?.Display == x)
                            CastTop.Display = null;
                        if (CastTopLeft?.Display == x)
                            CastTopLeft.Display = null;
                        if (CastTopRight?.Display == x)
                            CastTopRight.Display = null;
                        RightSelectDisplayMessageVisible = false;
                        RightRemoveDisplayVisible = true;
                    }
                }
                else
                {
                    RightSelectDisplayMessageVisible = true;
                    RightRemoveDisplayVisible = false;
                }
            })
            .DisposeWith(disposables);

        // A ReactiveCommand reports CanExecute as false while its task runs, so identify cannot
        // overlap itself.
        IdentifyCommand = ReactiveCommand.CreateFromTask(ProcessIdentifyCommand).DisposeWith(disposables);
        IObservable<bool> applyEnable = this.WhenAnyValue(x => x.EnableDisplaySettings);
        // Apply and Reset can run only while EnableDisplaySettings is true. Each one gets its own
        // WhenAnyValue stream of that flag.
        ApplyCommand = ReactiveCommand.CreateFromTask(ProcessApplyCommand, applyEnable).DisposeWith(disposables);
        IObservable<bool> resetEnable = this.WhenAnyValue(x => x.EnableDisplaySettings);
        ResetCommand = ReactiveCommand.CreateFromTask(ProcessResetCommand, resetEnable).DisposeWith(disposables);
        // Not gated by any condition, so it accepts either argument whatever the current flag is.
        EnableCommand = ReactiveCommand.CreateFromTask<bool>(ProcessEnableCommand).DisposeWith(disposables);
        // Each remove command empties exactly one slot.
        RemoveTopDisplayCommand = ReactiveCommand.CreateFromTask(ProcessRemoveTopDisplayCommand).DisposeWith(disposables);
        RemoveTopLeftDisplayCommand = ReactiveCommand.CreateFromTask(ProcessRemoveTopLeftDisplayCommand).DisposeWith(disposables);
        RemoveTopRightDisplayCommand = ReactiveCommand.CreateFromTask(ProcessRemoveTopRightDisplayCommand).DisposeWith(disposables);
        RemoveLeftDisplayCommand = ReactiveCommand.CreateFromTask(ProcessRemoveLeftDisplayCommand).DisposeWith(disposables);
        RemoveRightDisplayCommand = ReactiveCommand.CreateFromTask(ProcessRemoveRightDisplayCommand).DisposeWith(disposables);
        RemovePrimaryDisplayCommand = ReactiveCommand.CreateFromTask(ProcessRemovePrimaryDisplayCommand).DisposeWith(disposables);

        // Each activation rebuilds the list and slots from the saved settings, so slot changes
        // that were not saved are replaced. The empty disposable only registers something with the
        // activation scope.
        this.WhenActivated(d =>
        {
            ReloadDisplaysFromSettings();
            Disposable.Create(() => { }).DisposeWith(d);
        });
    }

    public bool UseMultiMon
    {
        get => useMultiMon;
        // RaiseAndSetIfChanged notifies only when the value actually differs.
        set => this.RaiseAndSetIfChanged(ref useMultiMon, value);
    }

    /// <summary>
    /// Set once in the constructor. ReloadDisplaysFromSettings and SaveScreenSettings read it,
    /// together with DiagonalCastsFreemiumBlocked, to decide whether the two diagonal slots are
    /// loaded and saved.
    /// </summary>
    public bool UseDiagonalCastTargets { get; private set; }

    /// <summary>True when diagonal casting settings are present but blocked by the free-tier cast limit.</summary>
    public bool DiagonalCastsFreemiumBlocked { get; private set; }

    public bool EnableDisplaySettings
    {
        get => enableDisplaySettings;
        set => this.RaiseAndSetIfChanged(ref enableDisplaySettings, value);
    }

    /// <summary>
    /// Exposes the mutable list itself, so a caller can add or remove displays and both bound views
    /// will follow.
    /// </summary>
    public SourceList<DisplayViewModel> ConnectedDisplaySource => connectedDisplaySource;

    public ReadOnlyObservableCollection<DisplayViewModel> ConnectedDisplays => connectedDisplays;

    public ReadOnlyObservableCollection<DisplayViewModel> UnusedDisplays => unusedDisplays;

    /// <summary>
    /// The slot properties are assigned once in the constructor and set to null only in Dispose.
    /// That is why other members access them with the null-forgiving operator.
    /// </summary>
    public DisplayCastScreenViewModel CastLeft { get; private set; }

    public DisplayCastScreenViewModel CastTopLeft { get; private set; }

    public DisplayCastScreenViewModel CastTop { get; private set; }

    public DisplayCastScreenViewModel CastTopRight { get; private set; }

    public DisplayCastScreenViewModel CastRight { get; private set; }

    public DisplayPrimaryScreenViewModel Primary { get; private set; }

    public bool TopSelectDisplayMessageVisible
    {
        get => topSelectDisplayMessageVisible;
        set => this.RaiseAndSetIfChanged(ref topSelectDisplayMessageVisible, value);
    }

    public bool TopLeftSelectDisplayMessageVisible
    {
        get => topLeftSelectDisplayMessageVisible;
        set => this.RaiseAndSetIfChanged(ref topLeftSelectDisplayMessageVisible, value);
    }

    public bool TopRightSelectDisplayMessageVisible
    {
        get => topRightSelectDisplayMessageVisible;
        set => this.RaiseAndSetIfChanged(ref topRightSelectDisplayMessageVisible, value);
    }

    public bool LeftSelectDisplayMessageVisible
    {
        get => leftSelectDisplayMessageVisible;
        set => this.RaiseAndSetIfChanged(ref leftSelectDisplayMessageVisible, value);
    }

    public bool RightSelectDisplayMessageVisible
    {
        get => rightSelectDisplayMessageVisible;
        set => this.RaiseAndSetIfChanged(ref rightSelectDisplayMessageVisible, value);
    }

    public bool PrimarySelectDisplayMessageVisible
    {
        get => primarySelectDisplayMessageVisible;
        set => this.RaiseAndSetIfChanged(ref primarySelectDisplayMessageVisible, value);
    }

    public bool TopRemoveDisplayVisible
    {
        get => topRemoveDisplayVisible;
        set => this.RaiseAndSetIfChanged(ref topRemoveDisplayVisible, value);
    }

    public bool TopLeftRemoveDisplayVisible
    {
        get => topLeftRemoveDisplayVisible;
        set => this.RaiseAndSetIfChanged(ref topLeftRemoveDisplayVisible, value);
    }

    public bool TopRightRemoveDisplayVisible
    {
        get => topRightRemoveDisplayVisible;
        set => this.RaiseAndSetIfChanged(ref topRightRemoveDisplayVisible, value);
    }

    public bool LeftRemoveDisplayVisible
    {
        get => leftRemoveDisplayVisible;
        set => this.RaiseAndSetIfChanged(ref leftRemoveDisplayVisible, value);
    }

    public bool RightRemoveDisplayVisible
    {
        get => rightRemoveDisplayVisible;
        set => this.RaiseAndSetIfChanged(ref rightRemoveDisplayVisible, value);
    }

    public bool PrimaryRemoveDisplayVisible
    {
        get => primaryRemoveDisplayVisible;
        set => this.RaiseAndSetIfChanged(ref primaryRemoveDisplayVisible, value);
    }

    /// <summary>
    /// Returns the helper's cached count, which is updated on the UI thread whenever a cast slot
    /// changes.
    /// </summary>
    public int CastCount => castCount.Value;

    // Commands

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> IdentifyCommand { get; private set; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ApplyCommand { get; private set; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ResetCommand { get; private set; }
    public ReactiveCommand<bool, System.Reactive.Unit> EnableCommand { get; private set; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RemoveTopDisplayCommand { get; private set; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RemoveTopLeftDisplayCommand { get; private set; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RemoveTopRightDisplayCommand { get; private set; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RemoveLeftDisplayCommand { get; private set; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RemoveRightDisplayCommand { get; private set; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RemovePrimaryDisplayCommand { get; private set; }

    /// <summary>
    /// The 0200 literal is decimal 200 in C#, so the body waits 200 ms through UIThreadHelper and
    /// does nothing else.
    /// </summary>
    private Task ProcessIdentifyCommand()
    {
        return UIThreadHelper.RunAsync(async () =>
        {
            // Disable the command while identifying the screens
            await Task.Delay(0200);
        });
    }

    /// <summary>
    /// The same 200 ms wait through UIThreadHelper. ProcessEnableCommand awaits this command after
    /// saving.
    /// </summary>
    private Task ProcessApplyCommand()
    {
        return UIThreadHelper.RunAsync(async () =>
        {
            await Task.Delay(0200);
        });
    }

    /// <summary>
    /// Empties every cast slot and puts the display flagged Primary back into the primary slot. The
    /// primary becomes null if no connected display carries the flag.
    /// </summary>
    private Task ProcessResetCommand()
    {
        // Process reset operation
        return UIThreadHelper.RunAsync(() =>
        {
            CastTopLeft!.Display = null;
            CastTop!.Display = null;
            CastTopRight!.Display = null;
            CastRight!.Display = null;
            CastLeft!.Display = null;
            // The casts are already cleared here; the primary handler would also clear any cast
            // slot holding the chosen display.
            Primary!.Display = connectedDisplaySource!.Items.FirstOrDefault(x => x.Primary);
        });
    }

    /// <summary>
    /// Reached from the EnableDisplaySettings subscription and from EnableCommand. It does nothing
    /// when PlayerSettings is null.
    /// </summary>
    private async Task ProcessEnableCommand(bool enable)
    {
        var playerSettings = PlayerSettings;
        if (playerSettings != null)
        {
            if (enable)
            {
                playerSettings.EnableDisplaySettings = true;
                // Prefers the screen under the main window as the primary, matched by Id. When no
                // display matches, it falls back to Reset, which uses the display flagged Primary.
                var screen = Screen.FromWindow(System.Windows.Application.Current.MainWindow);
                if (screen != null)
                {
                    Primary!.Display = connectedDisplaySource!.Items.FirstOrDefault(x => x.Id == screen.Id);
                }

                if (Primary!.Display == null)
                {
                    // Reset is gated by EnableDisplaySettings. When this runs through the property
                    // subscription, that flag is already true.
                    await ResetCommand.Execute();
                }
            }
            else
            {
                // An unset value stays unset rather than being turned into false.
                if (playerSettings.EnableDisplaySettings != null)
                {
                    playerSettings.EnableDisplaySettings = false;
                }
            }
            // Both branches save the current slots and then run Apply. Apply is gated on
            // EnableDisplaySettings.
            SaveScreenSettings();
            await ApplyCommand.Execute();
        }
    }

    /// <summary>
    /// Empties the slot and hides its remove button straight away. The slot's subscription then
    /// also shows the select message.
    /// </summary>
    private Task ProcessRemoveTopDisplayCommand()
    {
        return UIThreadHelper.RunAsync(() =>
        {
            CastTop!.Display = null;
            TopRemoveDisplayVisible = false;
        });
    }

    private Task ProcessRemoveTopLeftDisplayCommand()
    {
        return UIThreadHelper.RunAsync(() =>
        {
            CastTopLeft!.Display = null;
            TopLeftRemoveDisplayVisible = false;
        });
    }

    private Task ProcessRemoveTopRightDisplayCommand()
    {
        return UIThreadHelper.RunAsync(() =>
        {
            CastTopRight!.Display = null;
            TopRightRemoveDisplayVisible = false;
        });
    }

    private Task ProcessRemoveLeftDisplayCommand()
    {
        return UIThreadHelper.RunAsync(() =>
        {
            CastLeft!.Display = null;
            LeftRemoveDisplayVisible = false;
        });
    }

    private Task ProcessRemoveRightDisplayCommand()
    {
        return UIThreadHelper.RunAsync(() =>
        {
            CastRight!.Display = null;
            RightRemoveDisplayVisible = false;
        });
    }

    private Task ProcessRemovePrimaryDisplayCommand()
    {
        return UIThreadHelper.RunAsync(() =>
        {
            Primary!.Display = null;
            PrimaryRemoveDisplayVisible = false;
        });
    }

    /// <summary>
    /// Builds a view model for a matched screen and derives its labels. The label falls back from
    /// manufacturer name, to manufacturer code, to "Display".
    /// </summary>
    private DisplayViewModel? CreateDisplay(ScreenMatcherInfo screen)
    {
        if (screen == null)
            return null;

        string raw = !string.IsNullOrWhiteSpace(screen.ManufacturerName) ? screen.ManufacturerName : !string.IsNullOrWhiteSpace(screen.ManufacturerCode) ? screen.ManufacturerCode : "Display";

        string uniqueCode;

        // Serial path: keep only letters and digits, take the last six, and uppercase them.
        // Example: " ab-12 3456789 " trims and filters to "ab123456789", and the last six
        // characters give "456789".
        var serial = (screen.SerialNumber ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(serial))
        {
            string alnum = new string(serial.Where(char.IsLetterOrDigit).ToArray());
            if (alnum.Length > 6) alnum = alnum.Substring(alnum.Length - 6);
            uniqueCode = alnum.ToUpperInvariant();
        }
        else
        {
            // With no serial, the fingerprint is hashed with SHA-1 and formatted as hex.
            // BitConverter's dashes are stripped and the first six characters kept, so the same
            // screen properties always give the same code.
            string fingerprint = $"{screen.ManufacturerCode}|{screen.ModelNumber}|{screen.DeviceName}|{screen.Id}";
            using var sha1 = System.Security.Cryptography.SHA1.Create();
            uniqueCode = BitConverter.ToString(sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(fingerprint))).Replace("-", string.Empty).Substring(0, 6).ToUpperInvariant();
        }

        // Short name (to 15 chars) and 3-letter brand code
        string shortName = raw.Length > 15 ? raw.Substring(0, 15) : raw;
        // The brand code is the first three characters, uppercased. Shorter names are padded with
        // spaces, so "LG" becomes "LG ".
        string code3 = shortName.Length >= 3 ? shortName.Substring(0, 3).ToUpperInvariant() : shortName.ToUpperInvariant().PadRight(3);

        // Example: Id 2, raw "Display" and code "456789" give shortName "Display", code3 "DIS" and
        // the text "2 - DIS 456789". DisplayCompact carries the same text.
        string identifierText = $"{screen.Id} - {code3} {uniqueCode}";

        var display = new DisplayViewModel(this)
        {
            Id = screen.Id,
            DisplayName = identifierText,
            ManufacturerLabel = raw,
            ManufacturerLabelShort = shortName,
            ManufacturerCode3 = code3,
            UniqueCode = uniqueCode,
            DisplayCompact = $"{screen.Id} - {code3} {uniqueCode}",
            ManufacturerCode = screen.ManufacturerCode,
            ManufacturerName = screen.ManufacturerName,
            ModelNumber = screen.ModelNumber,
            SerialNumber = screen.SerialNumber,
            Primary = screen.Primary,
            Physical = screen.Physical,
            WorkingArea = screen.WorkingArea,
            Bounds = screen.Bounds,
            ScalingFactor = screen.ScalingFactor,
            Dpi = screen.Dpi
        };

        return display;
    }

    /// <summary>
    /// Returns null and adds nothing when the screen is null, as happens when FindScreen finds no
    /// match. Otherwise the add flows through to both bound collections.
    /// </summary>
    private DisplayViewModel? CreateAndAddDisplay(ScreenMatcherInfo screen)
    {
        if (screen == null)
            return null;

        var display = CreateDisplay(screen);
        if (display == null)
            return null;

        connectedDisplaySource!.Add(display);
        return display;
    }

    /// <summary>
    /// Re-matches existing displays to the current screens instead of rebuilding them. A slot keeps
    /// its display as long as the matcher still finds that display's screen.
    /// </summary>
    private void SystemEvents_DisplaySettingsChanged(object? sender, EventArgs e)
    {
        var screenMatcher = new ScreenMatcher();
        var newDisplays = new List<DisplayViewModel>();

        // Working copy of the displays not yet matched. Each match below removes its entry, so
        // whatever is left at the end are displays whose screen has gone.
        var oldDisplays = new List<DisplayViewModel>(connectedDisplaySource!.Items);
        oldDisplays.Sort(new DisplaySettingsComparer());

        // Assigned slots are matched before the unassigned displays. Only Id, Primary, Physical,
        // the working area and bounds, scaling and DPI are refreshed; the identity fields stay as
        // they were.
        var info = screenMatcher.FindScreen(Primary!.Display);
        if (info != null)
        {
            Primary.Display!.Id = info.Id;
            Primary.Display.Primary = info.Primary;
            Primary.Display.Physical = info.Physical;
            Primary.Display.WorkingArea = info.WorkingArea;
            Primary.Display.Bounds = info.Bounds;
            Primary.Display.ScalingFactor = info.ScalingFactor;
            Primary.Display.Dpi = info.Dpi;
            oldDisplays.Remove(Primary.Display);
        }

        info = screenMatcher.FindScreen(CastLeft!.Display);
        if (info != null)
        {
            CastLeft.Display!.Id = info.Id;
            CastLeft.Display.Primary = info.Primary;
            CastLeft.Display.Physical = info.Physical;
            CastLeft.Display.WorkingArea = info.WorkingArea;
            CastLeft.Display.Bounds = info.Bounds;
            CastLeft.Display.ScalingFactor = info.ScalingFactor;
            CastLeft.Display.Dpi = info.Dpi;
            oldDisplays.Remove(CastLeft.Display);
        }

        info = screenMatcher.FindScreen(CastTopLeft!.Display);
        if (info != null)
        {
            CastTopLeft.Display!.Id = info.Id;
            CastTopLeft.Display.Primary = info.Primary;
            CastTopLeft.Display.Physical = info.Physical;
            CastTopLeft.Display.WorkingArea = info.WorkingArea;
            CastTopLeft.Display.Bounds = info.Bounds;
            CastTopLeft.Display.ScalingFactor = info.ScalingFactor;
            CastTopLeft.Display.Dpi = info.Dpi;
            oldDisplays.Remove(CastTopLeft.Display);
        }

        info = screenMatcher.FindScreen(CastRight!.Display);
        if (info != null)
        {
            CastRight.Display!.Id = info.Id;
            CastRight.Display.Primary = info.Primary;
            CastRight.Display.Physical = info.Physical;
            CastRight.Display.WorkingArea = info.WorkingArea;
            CastRight.Display.Bounds = info.Bounds;
            CastRight.Display.ScalingFactor = info.ScalingFactor;
            CastRight.Display.Dpi = info.Dpi;
            oldDisplays.Remove(CastRight.Display);
        }

        info = screenMatcher.FindScreen(CastTop!.Display);
        if (info != null)
        {
            CastTop.Display!.Id = info.Id;
            CastTop.Display.Primary = info.Primary;
            CastTop.Display.Physical = info.Physical;
            CastTop.Display.WorkingArea = info.WorkingArea;
            CastTop.Display.Bounds = info.Bounds;
            CastTop.Display.ScalingFactor = info.ScalingFactor;
            CastTop.Display.Dpi = info.Dpi;
            oldDisplays.Remove(CastTop.Display);
        }

        info = screenMatcher.FindScreen(CastTopRight!.Display);
        if (info != null)
        {
            CastTopRight.Display!.Id = info.Id;
            CastTopRight.Display.Primary = info.Primary;
            CastTopRight.Display.Physical = info.Physical;
            CastTopRight.Display.WorkingArea = info.WorkingArea;
            CastTopRight.Display.Bounds = info.Bounds;
            CastTopRight.Display.ScalingFactor = info.ScalingFactor;
            CastTopRight.Display.Dpi = info.Dpi;
            oldDisplays.Remove(CastTopRight.Display);
        }

        // The loop runs backward so that RemoveAt does not shift entries that have not been
        // visited yet.
        for (int i = oldDisplays.Count - 1; i >= 0; i--)
        {
            var display = oldDisplays[i];
            info = screenMatcher.FindScreen(display);
            if (info != null)
            {
                display.Id = info.Id;
                display.Primary = info.Primary;
                display.Physical = info.Physical;
                display.WorkingArea = info.WorkingArea;
                display.Bounds = info.Bounds;
                display.ScalingFactor = info.ScalingFactor;
                display.Dpi = info.Dpi;
                oldDisplays.RemoveAt(i);
            }
        }

        // Each screen in RemainingScreens becomes a new display. They are collected here and added
        // in the batch edit at the end.
        foreach (var screen in screenMatcher.RemainingScreens)
        {
            var newDisplay = CreateDisplay(screen);
            newDisplays.Add(newDisplay!);
        }

        // Only these three losses trigger the cascade below. Losing the top slot or a diagonal
        // slot clears just that slot.
        bool primaryRemoved = false;
        bool leftRemoved = false;
        bool rightRemoved = false;

        // Each vanished display leaves the source list and its slot, and is then disposed. The
        // else-if chain relies on a display sitting in no more than one slot.
        foreach (var display in oldDisplays)
        {
            connectedDisplaySource!.Remove(display);
            if (Primary.Display == display)
            {
                Primary.Display = null;
                primaryRemoved = true;
            }
            else if (CastLeft.Display == display)
            {
                CastLeft.Display = null;
                leftRemoved = true;
            }
            else if (CastTopLeft.Display == display)
            {
                CastTopLeft.Display = null;
            }
            else if (CastRight.Display == display)
            {
                CastRight.Display = null;
                rightRemoved = true;
            }
            else if (CastTop.Display == display)
            {
                CastTop.Display = null;
            }
            else if (CastTopRight.Display == display)
            {
                CastTopRight.Display = null;
            }
            display.Dispose();
        }

        // Renumber screen placement
        if (primaryRemoved)
        {
            // Losing the primary empties every cast slot. A new primary is taken from the display
            // flagged Primary only while display settings are enabled.
            CastLeft.Display = null;
            CastRight.Display = null;
            CastTop.Display = null;
            CastTopLeft.Display = null;
            CastTopRight.Display = null;
            Primary.Display = EnableDisplaySettings ? connectedDisplaySource!.Items.FirstOrDefault(d => d.Primary) : null;
        }
        else if (leftRemoved)
        {
            // Losing the left display empties the right, top and both diagonal slots and keeps the
            // primary.
            CastRight.Display = null;
            CastTop.Display = null;
            CastTopLeft.Display = null;
            CastTopRight.Display = null;
        }
        else if (rightRemoved)
        {
            // Losing the right display empties the top and both diagonal slots and keeps the
            // primary and left.
            CastTop.Display = null;
            CastTopLeft.Display = null;
            CastTopRight.Display = null;
        }

        // Make changes to the list of screens
        connectedDisplaySource!.Edit(list =>
        {
            // A single Edit publishes these changes as one change set to both bound collections.
            list.Remove(oldDisplays);
            list.Add(newDisplays!);
        });
    }

    /// <summary>
    /// Determines if casting is configured for at least one display.
    /// Checks if the Enable Display Settings toggle is enabled in the display panel.
    /// And if any cast screens are configured (CastScreenLeft, CastScreenRight, CastScreenTop).
    /// </summary>
    /// <returns>
    /// Returns true if:
    ///  * The Enable Display Settings toggle is enabled in the display panel AND at least one of the cast screen properties is not null.
    /// Returns false if:
    ///  * The Enable Display Settings toggle is not enabled OR none of the cast screen properties are set.
    /// </returns>
    public bool DisplayCastingActive()
    {
        // Reads PlayerSettings from the Splat locator rather than this instance's PlayerSettings.
        // It checks the saved cast values, not the current slots.
        var playerSettings = Splat.Locator.Current.GetService<PlayerSettings>();

        // If the Enable Display Settings is not toggled in the display panel. then it is false
        if (playerSettings is null || playerSettings.EnableDisplaySettings != true)
            return false;

        // At least one of the Display settings is "On"
        if (playerSettings!.CastScreenLeft != null || playerSettings.CastScreenRight != null || playerSettings.CastScreenTop != null || playerSettings.CastScreenTopLeft != null || playerSettings.CastScreenTopRight != null)
            return true;

        return false;
    }

    /// <summary>
    /// Accepts only a DisplayViewModel payload that has drag info, shown with a highlight and a
    /// Move effect. Any other data leaves the defaults in place.
    /// </summary>
    void IDropTarget.DragOver(IDropInfo dropInfo)
    {
        if (dropInfo.Data is DisplayViewModel && dropInfo?.DragInfo != null)
        {
            dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
            dropInfo.Effects = System.Windows.DragDropEffects.Move;
        }
    }

    /// <summary>
    /// Dropping a display here empties whichever slot its Allocation names. A display with any
    /// other Allocation, including None, changes nothing.
    /// </summary>
    void IDropTarget.Drop(IDropInfo dropInfo)
    {
        if (dropInfo.Data is DisplayViewModel display)
        {
            switch (display.Allocation)
            {
                case DisplayAllocation.Primary:
                    Primary!.Display = null;
                    break;
                case DisplayAllocation.CastLeft:
                    CastLeft!.Display = null;
                    break;
                case DisplayAllocation.CastRight:
                    CastRight!.Display = null;
                    break;
                case DisplayAllocation.CastTop:
                    CastTop!.Display = null;
                    break;
                case DisplayAllocation.CastTopLeft:
                    CastTopLeft!.Display = null;
                    break;
                case DisplayAllocation.CastTopRight:
                    CastTopRight!.Display = null;
                    break;
            }
        }
    }

    /// <summary>
    /// Each null assignment runs that slot's handler, which resets the slot's flags.
    /// </summary>
    private void ClearScreenSettings()
    {
        Primary!.Display = null;
        CastLeft!.Display = null;
        CastRight!.Display = null;
        CastTop!.Display = null;
        CastTopLeft!.Display = null;
        CastTopRight!.Display = null;
    }

    /// <summary>
    /// Rebuilds the list and slots from the saved settings: clear everything, match the primary,
    /// then the casts, then add the remaining screens. Does nothing when PlayerSettings is null.
    /// </summary>
    public void ReloadDisplaysFromSettings()
    {
        var playerSettings = PlayerSettings;
        if (playerSettings == null)
            return;

        ClearScreenSettings();
        connectedDisplaySource!.Clear();

        var screenMatcher = new ScreenMatcher();

        // Primary screen is mandatory when Extend Screen is enabled
        Primary!.Display = CreateAndAddDisplay(screenMatcher.FindScreen(playerSettings.PrimaryScreen));

        // Cast slots are restored only when the saved primary was found. Any saved slot whose
        // screen is missing is cleared in the settings.
        if (Primary!.Display != null)
        {
            CastLeft!.Display = CreateAndAddDisplay(screenMatcher.FindScreen(playerSettings.CastScreenLeft));
            if (CastLeft!.Display == null)
                playerSettings.CastScreenLeft = null;

            // The diagonal slots load only when they are offered and not blocked; otherwise their
            // saved values are dropped.
            if (UseDiagonalCastTargets && !DiagonalCastsFreemiumBlocked)
            {
                CastTopLeft!.Display = CreateAndAddDisplay(screenMatcher.FindScreen(playerSettings.CastScreenTopLeft));
                if (CastTopLeft!.Display == null)
                    playerSettings.CastScreenTopLeft = null;
            }
            else
            {
                CastTopLeft!.Display = null;
                playerSettings.CastScreenTopLeft = null;
            }

            CastRight!.Display = CreateAndAddDisplay(screenMatcher.FindScreen(playerSettings.CastScreenRight));
            if (CastRight!.Display == null)
                playerSettings.CastScreenRight = null;

            CastTop!.Display = CreateAndAddDisplay(screenMatcher.FindScreen(playerSettings.CastScreenTop));
            if (CastTop!.Display == null)
                playerSettings.CastScreenTop = null;

            if (UseDiagonalCastTargets && !DiagonalCastsFreemiumBlocked)
            {
                CastTopRight!.Display = CreateAndAddDisplay(screenMatcher.FindScreen(playerSettings.CastScreenTopRight));
                if (CastTopRight!.Display == null)
                    playerSettings.CastScreenTopRight = null;
            }
            else
            {
                CastTopRight!.Display = null;
                playerSettings.CastScreenTopRight = null;
            }
        }
        else
        {
            // Without a matching primary, the whole saved layout is dropped and the feature is
            // turned off. Once the subscription exists and the value changes, setting this
            // property runs ProcessEnableCommand(false).
            EnableDisplaySettings = false;
            playerSettings.EnableDisplaySettings = false;
            playerSettings.PrimaryScreen = null;
            playerSettings.CastScreenLeft = null;
            playerSettings.CastScreenRight = null;
            playerSettings.CastScreenTop = null;
            playerSettings.CastScreenTopLeft = null;
            playerSettings.CastScreenTopRight = null;
        }

        // Add all other screens
        foreach (var screen in screenMatcher.RemainingScreens!)
            CreateAndAddDisplay(screen);

        // If the feature is still enabled but the primary slot is empty, the display flagged
        // Primary is used and written back to the settings.
        if (EnableDisplaySettings && Primary.Display == null)
        {
            Primary.Display = connectedDisplaySource!.Items.FirstOrDefault(d => d.Primary);
            // Update the player save-state in case the saved primary screen is no longer active
            playerSettings.PrimaryScreen = new DisplaySettings(Primary.Display!);
        }
    }

    /// <summary>
    /// Updates the PlayerSettings.Primary/CastScreenXXX values from the current displays.
    /// </summary>
    public void SaveScreenSettings()
    {
        // Only identity fields are saved, not geometry. Empty slots write null, and the diagonal
        // slots write null whenever diagonals are not offered or are blocked.
        var playerSettings = PlayerSettings;
        var primary = Primary!.Display;
        var castLeft = CastLeft!.Display;
        var castTopLeft = CastTopLeft!.Display;
        var castRight = CastRight!.Display;
        var castTop = CastTop!.Display;
        var castTopRight = CastTopRight!.Display;

        // PlayerSettings is assumed non-null here, unlike in ReloadDisplaysFromSettings and
        // ProcessEnableCommand.
        if (primary != null)
        {
            playerSettings!.PrimaryScreen = new DisplaySettings
            {
                Id = primary.Id,
                ManufacturerCode = primary.ManufacturerCode,
                ManufacturerName = primary.ManufacturerName,
                ModelNumber = primary.ModelNumber,
                SerialNumber = primary.SerialNumber
            };
        }
        else
        {
            playerSettings!.PrimaryScreen = null;
        }

        if (castLeft != null)
        {
            playerSettings.CastScreenLeft = new DisplaySettings
            {
                Id = castLeft.Id,
                ManufacturerCode = castLeft.ManufacturerCode,
                ManufacturerName = castLeft.ManufacturerName,
                ModelNumber = castLeft.ModelNumber,
                SerialNumber = castLeft.SerialNumber
            };
        }
        else
        {
            playerSettings.CastScreenLeft = null;
        }

        if (UseDiagonalCastTargets && !DiagonalCastsFreemiumBlocked && castTopLeft != null)
        {
            playerSettings.CastScreenTopLeft = new DisplaySettings
            {
                Id = castTopLeft.Id,
                ManufacturerCode = castTopLeft.ManufacturerCode,
                ManufacturerName = castTopLeft.ManufacturerName,
                ModelNumber = castTopLeft.ModelNumber,
                SerialNumber = castTopLeft.SerialNumber
            };
        }
        else
        {
            playerSettings.CastScreenTopLeft = null;
        }

        if (castRight != null)
        {
            playerSettings.CastScreenRight = new DisplaySettings
            {
                Id = castRight.Id,
                ManufacturerCode = castRight.ManufacturerCode,
                ManufacturerName = castRight.ManufacturerName,
                ModelNumber = castRight.ModelNumber,
                SerialNumber = castRight.SerialNumber
            };
        }
        else
        {
            playerSettings.CastScreenRight = null;
        }

        if (castTop != null)
        {
            playerSettings.CastScreenTop = new DisplaySettings
            {
                Id = castTop.Id,
                ManufacturerCode = castTop.ManufacturerCode,
                ManufacturerName = castTop.ManufacturerName,
                ModelNumber = castTop.ModelNumber,
                SerialNumber = castTop.SerialNumber
            };
        }
        else
        {
            playerSettings.CastScreenTop = null;
        }

        if (UseDiagonalCastTargets && !DiagonalCastsFreemiumBlocked && castTopRight != null)
        {
            playerSettings.CastScreenTopRight = new DisplaySettings
            {
                Id = castTopRight.Id,
                ManufacturerCode = castTopRight.ManufacturerCode,
                ManufacturerName = castTopRight.ManufacturerName,
                ModelNumber = castTopRight.ModelNumber,
                SerialNumber = castTopRight.SerialNumber
            };
        }
        else
        {
            playerSettings.CastScreenTopRight = null;
        }
    }
    /// <summary>
    /// Detaches the static event first, so a monitor change cannot reach an instance that is partly
    /// torn down.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;

                // The snapshot is taken before the disposables are disposed, because the source
                // list is one of them.
                var displays = connectedDisplaySource!.Items.ToArray();

                if (this.disposables != null && !this.disposables.IsDisposed)
                {
                    disposables.Dispose();
                }
                disposables = null;

                // The displays are disposed on their own, after the subscriptions and the list are
                // gone.
                foreach (var display in displays)
                    display.Dispose();

                connectedDisplaySource = null;
                connectedDisplays = null;
                unusedDisplays = null;
                CastLeft = null;
                CastTopLeft = null;
                CastTop = null;
                CastTopRight = null;
                CastRight = null;
                Primary = null;
            }

            disposed = true;
        }
        // Base disposal runs on every call, including calls after the first.
        base.Dispose(disposing);
    }

    /// <summary>
    /// Orders displays by ascending Id. Used by both bound collections and by the working copy in
    /// the display-change handler.
    /// </summary>
    internal class DisplaySettingsComparer : IComparer<DisplayViewModel>
    {
        public int Compare(DisplayViewModel x, DisplayViewModel y)
        {
            return x.Id.CompareTo(y.Id);
        }
    }
}
