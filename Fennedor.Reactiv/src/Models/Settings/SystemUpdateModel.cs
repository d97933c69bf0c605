/*
 * Holds the app version, the Windows build number and the last log time as JSON properties, and
 * checks the stored build against the registry.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using ReactiveUI;
using System;

namespace Fennedor.Reactiv.Models.Settings {
  public class SystemUpdateModel : ReactiveObject {
    private string _ReactivVersion;

    [JsonProperty]
    public string ReactivVersion {
      get { return _ReactivVersion; }
      set { this.RaiseAndSetIfChanged(ref _ReactivVersion, value); }
    }

    private Int32 _WindowsVersion;

    [JsonProperty]
    public Int32 WindowsVersion {
      get { return _WindowsVersion; }
      set { this.RaiseAndSetIfChanged(ref _WindowsVersion, value); }
    }

    private DateTime _LastLogTime = DateTime.Now;

    [JsonProperty]
    public DateTime LastLogTime {
      get { return _LastLogTime; }
      set { this.RaiseAndSetIfChanged(ref _LastLogTime, value); }
    }

    public SystemUpdateModel() {

    }

    public bool IsWindowsUpdated() {
      // Any difference counts as updated, including a stored 0 or a registry read that yields 0.
      return GetWindowsVersion() != WindowsVersion;
    }

    public Int32 GetWindowsVersion() {
      int currentBuild;

      // A missing CurrentBuildNumber value reads as the default 0. A non-numeric value also yields 0.
      if (int.TryParse(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", 0).ToString(), out currentBuild)) {
        return currentBuild;
      }

      return 0;
    }
  }
}
