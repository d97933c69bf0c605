/*
 * Binds on-screen-display commands to a communication device, per firmware version, as sliders,
 * choice lists or one-shot commands. Each command model picks its lookup table by firmware
 * version, queues send strings when the user changes a value, and parses device responses back
 * into the displayed value. A retry counter re-sends the query every three seconds until a
 * response sets the model as initialized. A shared changing flag and a response flag keep values
 * that come from the device from being echoed back to it. The group model rebuilds its command
 * models whenever a new firmware version arrives.
 */
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Fennedor.Helpers;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.Models.Settings {
  public class ReactiveOSDCommandModel : ReactiveUI.ReactiveObject {
    private IOSDCommunicationService device { get; set; }

    private OSDCommandModel command;
    /// <summary>
    /// Starts true, so the response pipeline stays blocked until the constructor's final
    /// OnNext(false).
    /// </summary>
    private BehaviorSubject<bool> sliderValueChanging = new BehaviorSubject<bool>(true);
    public IObservable<bool> SliderValueChanging => sliderValueChanging;

    private int queryPrefixResponseLength;
    private int sendPrefixResponseLength;
    private string firwareVersion;
    private OSDCommandLookup commandLookup;
    /// <summary>
    /// Set when a device response moved the slider, so the send pipeline skips the echo once and
    /// then clears it.
    /// </summary>
    private bool sliderValueChangedByResponse;
    public bool SliderValueChangedByResponse {
      get => sliderValueChangedByResponse;
      private set => this.RaiseAndSetIfChanged(ref sliderValueChangedByResponse, value);
    }

    private string _commandKey;
    public string CommandKey {
      get { return _commandKey; }
      set { this.RaiseAndSetIfChanged(ref _commandKey, value); }
    }

    private string commandIcon;
    public string CommandIcon {
      get => commandIcon;
      private set => this.RaiseAndSetIfChanged(ref commandIcon, value);
    }

    private string commandUnits;
    public string CommandUnits {
      get => commandUnits;
      private set => this.RaiseAndSetIfChanged(ref commandUnits, value);
    }

    private CommandTypeEnums commandType;
    public CommandTypeEnums CommandType {
      get => commandType;
      private set => this.RaiseAndSetIfChanged(ref commandType, value);
    }

    private bool snapToTicks;
    public bool SnapToTicks {
      get => snapToTicks;
      private set => this.RaiseAndSetIfChanged(ref snapToTicks, value);
    }

    private double minSliderValue;
    public double MinSliderValue {
      get => minSliderValue;
      private set => this.RaiseAndSetIfChanged(ref minSliderValue, value);
    }

    private double maxSliderValue;
    public double MaxSliderValue {
      get => maxSliderValue;
      private set => this.RaiseAndSetIfChanged(ref maxSliderValue, value);
    }

    private double sliderValue;
    public double SliderValue {
      get => sliderValue;
      set => this.RaiseAndSetIfChanged(ref sliderValue, value);
    }

    private double sliderResponseValue;
    public double SliderResponseValue {
      get => sliderResponseValue;
      set => this.RaiseAndSetIfChanged(ref sliderResponseValue, value);
    }

    /// <summary>
    /// Ratio of the visual range to the internal tick range, used to derive VisualSliderValue.
    /// </summary>
    private double sliderScalingFactor = 1;

    private double visualMinSliderValue;
    public double VisualMinSliderValue {
      get => visualMinSliderValue;
      private set => this.RaiseAndSetIfChanged(ref visualMinSliderValue, value);
    }

    private double visualMaxSliderValue;
    public double VisualMaxSliderValue {
      get => visualMaxSliderValue;
      private set => this.RaiseAndSetIfChanged(ref visualMaxSliderValue, value);
    }

    private double visualSliderValue;
    public double VisualSliderValue {
      get => visualSliderValue;
      set => this.RaiseAndSetIfChanged(ref visualSliderValue, value);
    }

    private SortedDictionary<double, string> sliderTicks = new();
    public SortedDictionary<double, string> SliderTicks {
      get => sliderTicks;
      private set => this.RaiseAndSetIfChanged(ref sliderTicks, value);
    }

    private TranslationCommandPairModel selectedEnumerable;
    public TranslationCommandPairModel SelectedEnumerable {
      get => selectedEnumerable;
      set => this.RaiseAndSetIfChanged(ref selectedEnumerable, value);
    }

    private ObservableCollection<TranslationCommandPairModel> enumerableList = new();
    public ObservableCollection<TranslationCommandPairModel> EnumerableList {
      get => enumerableList;
      private set => this.RaiseAndSetIfChanged(ref enumerableList, value);
    }

    private bool initalized;
    public bool Initalized {
      get => initalized;
      set => this.RaiseAndSetIfChanged(ref initalized, value);
    }

    /// <summary>
    /// Counts remaining query attempts; each change re-runs the re-query subscription in the
    /// constructor.
    /// </summary>
    private double retries;
    public double Retries {
      get => retries;
      set => this.RaiseAndSetIfChanged(ref retries, value);
    }

    private CompositeDisposable disposables = new CompositeDisposable();
    private bool disposed;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="commandKey"></param>
    /// <param name="command"></param>
    /// <param name="firwareVersion">Must be supplied for inital construction.</param>
    public ReactiveOSDCommandModel(string commandKey, OSDCommandModel command, string firwareVersion) {
      // The service comes from the Splat locator, so it must be registered before any model is
      // built.
      device = Splat.Locator.Current.GetService<IOSDCommunicationService>();

      this.command = command;

      this.commandType = this.command.CommandType;
      this.commandUnits = this.command.Units;
      this.CommandIcon = this.command.Icon;
      this.firwareVersion = firwareVersion;

      if (this.command.OSDCommandDictionary.ContainsKey(firwareVersion)) {
        commandLookup = this.command.OSDCommandDictionary[firwareVersion];
      } else {
        // With no lookup for this firmware version, the model keeps only its type, units and icon
        // and gets no subscriptions; commandLookup stays null.
        return;
      }

      queryPrefixResponseLength = commandLookup.QueryResponsePrefix.Length;
      sendPrefixResponseLength = commandLookup.SendCommandResponsePrefix.Length;

      switch (CommandType) {
        case CommandTypeEnums.Slider:
          if(this.command != null) {
            SnapToTicks = this.command.SnapToTick;
          }

          // The keys of SendCommands, parsed as doubles, become tick positions mapped to their
          // send strings; the loop runs once per response command.
          for (int i = 0; i < commandLookup.ResponseCommands.Keys.Count; i++) {
            SliderTicks.Add(Convert.ToDouble(commandLookup.SendCommands.Keys.ElementAt(i)), commandLookup.SendCommands.Values.ElementAt(i));
          }

          MinSliderValue = SliderTicks.Keys.Min();
          MaxSliderValue = SliderTicks.Keys.Max();

          //Slider Min/Max is to control the actual range of the physical slider. It can be modified in app.config file.
          //Internally the min/max needs to remain the same to allow physical control of the actual value. 
          //It is per command so if adjusting temp values both the client config and CCP osd config files must have matched values.
          if (this.command.SliderMin != 0 || this.command.SliderMax != 0) {
            VisualMinSliderValue = this.command.SliderMin;
            VisualMaxSliderValue = this.command.SliderMax;
          } else {
            VisualMinSliderValue = SliderTicks.Keys.Min();
            VisualMaxSliderValue = SliderTicks.Keys.Max();
          }

          // Example: ticks from 0 to 10 with SliderMin 20 and SliderMax 30 give (30 - 20) / (10 -
          // 0) = 1. If only one tick exists, the divisor is zero and double arithmetic yields NaN
          // or infinity.
          sliderScalingFactor = (VisualMaxSliderValue - VisualMinSliderValue) / (MaxSliderValue - MinSliderValue);

          // SkipWhile drops values only until Initalized first becomes true and passes every value
          // after that. The 100 ms throttle sends only the value where the slider stops.
          this.WhenAnyValue(v => v.SliderValue)
          .SkipWhile(_ => !Initalized)
          .Throttle(TimeSpan.FromMilliseconds(100))
          .Subscribe(v => {
            // If a value other than exists in the slider use the closest available tick.
            // Must randomly bounce between closest ticks, seen in slider with default value of 0.0
            if (!SliderTicks.ContainsKey(v)) {
              // Writing SliderValue here fires both SliderValue subscriptions again, now with a
              // value that is a tick.
              SliderValue = ReturnClosestTick(v);
            }

            // A value that came from a device response is not sent back. The queued entry is the
            // send command, the expected response and the send prefix.
            if (!SliderValueChangedByResponse) {
              device.AddToSendQueue(
                commandLookup.SendCommandPrefix + SliderTicks[SliderValue] + commandLookup.SendCommandSuffix,
                commandLookup.SendCommandResponsePrefix + commandLookup.ResponseCommands[SliderValue.ToString()] + commandLookup.SendCommandResponseSuffix,
                commandLookup.SendCommandPrefix,
                false);
            }
            // Marks the slider as settled, so the response pipeline may apply device values again.
            sliderValueChanging.OnNext(false);
            SliderValueChangedByResponse = false;
          })
          .DisposeWith(disposables);

          this.WhenAnyValue(v => v.SliderValue)
          .Subscribe(v => {
            // Example: v = 5, factor 1, visual minimum 20 gives 25. Only the visual value is
            // scaled; the sent tick stays in the internal range.
            VisualSliderValue = v * sliderScalingFactor + VisualMinSliderValue;

            if (Initalized) {
              sliderValueChanging.OnNext(true);
            }            
          })
          .DisposeWith(disposables);

          this.WhenAnyValue(r => r.SliderResponseValue)
          .CombineLatest(SliderValueChanging, (r, c) => {
            // True only when the slider is not moving and the device reports a value other than
            // the current one.
            return (!c && (r != SliderValue));
          })
          .Throttle(TimeSpan.FromMilliseconds(500))
          .Subscribe(observer => {
            // The 500 ms throttle keeps a response from overwriting a drag that has just started;
            // setting the flag stops the send pipeline from re-sending this value.
            if (observer) {
              SliderValue = SliderResponseValue;
              SliderValueChangedByResponse = true;
            }
          })
          .DisposeWith(disposables);
          break;

        case CommandTypeEnums.Enumerable:
          for (int i = 0; i < commandLookup.ResponseCommands.Keys.Count; i++) {
            EnumerableList.Add(new TranslationCommandPairModel(commandLookup.SendCommands.Keys.ElementAt(i), commandLookup.SendCommands.Values.ElementAt(i)));
          }

          this.WhenAnyValue(e => e.SelectedEnumerable)
          .SkipWhile(_ => !Initalized)
          .Subscribe(e => {
            // Only items from this list are sent, so a null or unknown selection queues nothing.
            if (EnumerableList.Contains(e)) {
              device.AddToSendQueue(
                commandLookup.SendCommandPrefix + e.CommandString + commandLookup.SendCommandSuffix,
                commandLookup.SendCommandResponsePrefix + e.CommandString + commandLookup.SendCommandResponseSuffix,
                commandLookup.SendCommandPrefix,
                false);
            }
          })
          .DisposeWith(disposables);
          break;

        case CommandTypeEnums.SingleCommand:
          // One-shot commands have no state to query, so they start as initialized and the retry
          // loop sends no query.
          Initalized = true;
          
          string sendCommand = string.Empty;
          // With more than one send command, SendSingleOSDCommand stays null. With none, it sends
          // only the prefix and suffix.
          if (commandLookup.SendCommands.Count > 1) {
            break;
          }else if(commandLookup.SendCommands.Count == 1) {
            sendCommand = commandLookup.SendCommands.ElementAt(0).Value;
          }

          SendSingleOSDCommand = ReactiveCommand.Create(() =>
            device.AddToSendQueue(
              commandLookup.SendCommandPrefix + sendCommand + commandLookup.SendCommandSuffix,
              commandLookup.SendCommandResponsePrefix,
              commandLookup.SendCommandPrefix,
              false)
            , outputScheduler: RxApp.MainThreadScheduler)
            .DisposeWith(disposables);

          break;
      }

      // Localization for Command Key
      Fennedor.Helpers.LocalizationProviderHelper.Instance.CurrentCultureObservable
      .SubscribeOn(RxApp.MainThreadScheduler)
      .Subscribe(x => {
        this.CommandKey = Fennedor.Reactiv.ViewModels.SettingsSelectionBase.GetTranslationSafely(commandKey);
      })
      .DisposeWith(disposables);

      // Strips the matching prefix and the suffix from each response and routes the middle part by
      // command type. Responses meant for other commands fail the prefix checks and are ignored.
      device.Response
      .Subscribe(r => {
        string response = r;
        int frontIndex = 0;
        int cutoffIndex = 0;

        // Too-short responses return before Substring could throw.
        if (r.Length < queryPrefixResponseLength ||
            r.Length < sendPrefixResponseLength) {
          return;
        }

        if (r.Substring(0, queryPrefixResponseLength) == commandLookup.QueryResponsePrefix) {
          frontIndex = queryPrefixResponseLength;
          // This is a length, not an end index. Example: prefix length 2, suffix length 1 and a
          // 7-character response give the 4 characters at positions 2 to 5.
          cutoffIndex = r.Length - queryPrefixResponseLength - commandLookup.QuerySuffix.Length;
        } else if (r.Substring(0, sendPrefixResponseLength) == commandLookup.SendCommandPrefix) {
          frontIndex = sendPrefixResponseLength;
          cutoffIndex = r.Length - sendPrefixResponseLength - commandLookup.SendCommandSuffix.Length;
        } else {
          return;
        }

        // A response shorter than prefix plus suffix gives a negative length and is dropped.
        if (frontIndex < 0 || cutoffIndex < 0) {
          return;
        }

        response = r.Substring(frontIndex, cutoffIndex);

        switch (CommandType) {
          case CommandTypeEnums.Slider:
            // The first accepted response also marks the slider as initialized, which opens the
            // send pipeline.
            SliderResponseValue = ReturnSliderResponseCommandKey(response);
            Initalized = true;
            break;

          case CommandTypeEnums.Enumerable:
            // Only a response equal to a known command string selects an item and initializes;
            // others leave the selection as it was.
            var item = EnumerableList.FirstOrDefault(x => x.CommandString == response);
            if (item != null) {
              SelectedEnumerable = item;
              Initalized = true;
            }
            break;
        }
      })
      .DisposeWith(disposables);

      // Re-query on Retries
      this.WhenAnyValue(x => x.Retries)
        .Subscribe(async r => {
          // WhenAnyValue fires once at construction, so an uninitialized model queries once right
          // away.
          if (!Initalized) {
            device.AddToSendQueue(
              commandLookup.QueryPrefix + commandLookup.QueryCommand + commandLookup.QueryResponseSuffix,
              commandLookup.QueryResponsePrefix,
              "",
              false);
          }

          await Task.Delay(3000);
          // Each decrement changes Retries and runs this handler again. Trace from ReQuery: 5, 4,
          // 3, 2, 1 and 0 each query, so up to six queries three seconds apart. Setting 0 when it
          // is already 0 raises nothing, which ends the loop.
          if (Initalized || Retries < 1) {
            Retries = 0;
          } else {
            Retries--;
          }
        })
       .DisposeWith(disposables);

      // Opens the response pipeline now that all subscriptions exist.
      sliderValueChanging.OnNext(false);
    }

    // Helper function for mapping slider values (like 23.4) to Command Keys (like 23.5)
    private double ReturnClosestTick(double sliderValue) {
      if (SliderTicks.Keys.Contains(sliderValue)) {
        return sliderValue;
      } else {
        // Rounds to one decimal through a formatted string before the search. Last and First throw
        // when the value lies outside the tick range.
        double closestTick = Convert.ToDouble(sliderValue.ToString("N1"));
        var previousTick = SliderTicks.Last(x => x.Key <= closestTick).Key;
        var nextTick = SliderTicks.First(x => x.Key >= closestTick).Key;

        // A tie goes to the upper tick. Example: ticks 0 and 1 with value 0.5 give 1.
        if (closestTick - previousTick < nextTick - closestTick) {
          closestTick = previousTick;
        } else {
          closestTick = nextTick;
        }

        return closestTick;
      }
    }

    private double ReturnSliderResponseCommandKey(string response) {
      // The fallback is the first response key. A wildcard search with no match yields a default
      // pair whose null key converts to 0.
      var returnKey = Convert.ToDouble(commandLookup.ResponseCommands.FirstOrDefault().Key);
      // Example: response "T25" with query pattern "T*" under key "25" gives 25. If it differs
      // from the fallback it wins; otherwise the response patterns decide.
      var queryResponseKey = Convert.ToDouble(commandLookup.QueryResponseCommands.FirstOrDefault(v => Regex.IsMatch(response, WildCardToRegular(v.Value))).Key);

      if (returnKey != queryResponseKey) {
        returnKey = queryResponseKey;
      } else {
        var responseKey = Convert.ToDouble(commandLookup.ResponseCommands.FirstOrDefault(v => Regex.IsMatch(response, WildCardToRegular(v.Value))).Key);

        if (returnKey != responseKey) {
          returnKey = responseKey;
        }
      }

      return returnKey;
    }

    /// <summary>
    /// Anchored wildcard match: ? matches one character and * matches any run, so "T*" becomes
    /// "^T.*$".
    /// </summary>
    private static string WildCardToRegular(string value) {
      return "^" + Regex.Escape(value).Replace("\\?", ".").Replace("\\*", ".*") + "$";
    }

    /// <summary>
    /// Assigned only for one-shot commands with at most one send command; it is null for the other
    /// types.
    /// </summary>
    public ReactiveCommand<Unit,Unit> SendSingleOSDCommand { get;}

    /// <summary>
    /// Clears Initalized first so the retry loop queries, then setting Retries to 5 starts it. Has
    /// no effect on one-shot commands.
    /// </summary>
    public void ReQuery() {
      if (CommandType != CommandTypeEnums.SingleCommand) {
        Initalized = false;
        Retries = 5;
      }
    }

    /// <summary>
    /// Returns an empty string until initialized and for one-shot commands.
    /// </summary>
    public String GetSetting() {
      string setting = string.Empty;

      if (Initalized) {
        switch (CommandType) {
          case CommandTypeEnums.Slider:
            // Joins the send command, expected response and send prefix, which are the same three
            // parts given to AddToSendQueue, with a literal double backslash between them.
            setting = commandLookup.SendCommandPrefix + SliderTicks[SliderValue] + commandLookup.SendCommandSuffix + @"\\" +
                  commandLookup.SendCommandResponsePrefix + commandLookup.ResponseCommands[SliderValue.ToString()] + commandLookup.SendCommandResponseSuffix + @"\\" +
                  commandLookup.SendCommandPrefix;
            break;
          case CommandTypeEnums.Enumerable:
            setting = commandLookup.SendCommandPrefix + SelectedEnumerable.CommandString + commandLookup.SendCommandSuffix + @"\\" +
                  commandLookup.SendCommandResponsePrefix + SelectedEnumerable.CommandString + commandLookup.SendCommandResponseSuffix + @"\\" +
                  commandLookup.SendCommandPrefix;
            break;
        }
      }

      return setting;
    }

    /// <summary>
    /// Subscriptions are disposed only on an explicit Dispose; the finalizer path just sets the
    /// flag.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      if (!this.disposed) {
        if (disposing) {
          disposables.Dispose();
        }

        this.disposed = true;
      }
    }

    ~ReactiveOSDCommandModel() {
      Dispose(disposing: false);
    }

    public void Dispose() {
      Dispose(disposing: true);
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// Groups command models under a localized name and icon and rebuilds them for each firmware
  /// version.
  /// </summary>
  public class ReactiveOSDCommandGroupModel : ReactiveUI.ReactiveObject {
    private ObservableCollection<ReactiveOSDCommandModel> reactiveOSDCommandList;
    public ObservableCollection<ReactiveOSDCommandModel> ReactiveOSDCommandList {
      get => reactiveOSDCommandList;
      set => this.RaiseAndSetIfChanged(ref reactiveOSDCommandList, value);
    }

    private ObservableAsPropertyHelper<string> groupName;
    public string GroupName => groupName.Value;

    private string groupIcon;
    public string GroupIcon {
      get => groupIcon;
      private set => this.RaiseAndSetIfChanged(ref groupIcon, value);
    }

    private CompositeDisposable disposables = new CompositeDisposable();
    private bool disposed;

    public ReactiveOSDCommandGroupModel(string nameKey, string icon, Dictionary<string, OSDCommandModel> osdCommands, IObservable<string> firwareVersion) {
      reactiveOSDCommandList = new ObservableCollection<ReactiveOSDCommandModel>();
      groupIcon = icon;

      firwareVersion
        .Subscribe(fv => {
          // A null or empty version leaves the list empty. Otherwise the models are rebuilt in
          // dictionary key order.
          ReactiveOSDCommandList.Clear();

          if (!String.IsNullOrEmpty(fv)) {
            for (int i = 0; i < osdCommands.Count; i++) {
              string key = osdCommands.Keys.ElementAt(i);
              ReactiveOSDCommandList.Add(new ReactiveOSDCommandModel(key, osdCommands[key], fv));
            }
          }
        })
        .DisposeWith(disposables);

      // Localization for Group Name
      Fennedor.Helpers.LocalizationProviderHelper.Instance.CurrentCultureObservable
      .SubscribeOn(RxApp.MainThreadScheduler)
      .Select(_ => {
        // A blank key gives an empty name; otherwise the name is looked up again on each culture
        // change.
        return string.IsNullOrWhiteSpace(nameKey) ? string.Empty : Fennedor.Helpers.LocalizationProviderHelper.GetLocalizedValue<string>(nameKey);
      })
      .ToProperty(this, x => x.GroupName, out groupName, deferSubscription: false)
      .DisposeWith(disposables);
    }

    /// <summary>
    /// Restarts the query retries of every command in the group.
    /// </summary>
    public void ReQueryAll() {
      foreach (ReactiveOSDCommandModel command in ReactiveOSDCommandList) {
        command.ReQuery();
      }
    }

    protected virtual void Dispose(bool disposing) {
      if (!this.disposed) {
        if (disposing) {
          disposables.Dispose();
        }

        this.disposed = true;
      }
    }

    ~ReactiveOSDCommandGroupModel() {
      Dispose(disposing: false);
    }

    public void Dispose() {
      Dispose(disposing: true);
      GC.SuppressFinalize(this);
    }
  }
}
