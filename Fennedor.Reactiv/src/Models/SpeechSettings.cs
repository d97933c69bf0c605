using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ReactiveUI;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Settings of the speech (pitch) screen: the recent speeches and the chosen background. The
    /// public settings live in the public projects folder, a signed-in user's in the user's settings
    /// folder (SpeechSettings.json). IsPublic is runtime only.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SpeechSettings : ReactiveObject
    {
        public const string FileName = "SpeechSettings.json";

        private static readonly object fileLock = new object();

        private string _SelectedBackgroundFilePath;
        private ObservableCollection<SpeechModel> _RecentSpeeches = new ObservableCollection<SpeechModel>();

        /// <summary>The file these settings were loaded from and are saved to.</summary>
        public string FilePath { get; private set; }

        public bool IsPublic { get; set; }

        [JsonProperty]
        public string SelectedBackgroundFilePath
        {
            get => _SelectedBackgroundFilePath;
            set => this.RaiseAndSetIfChanged(ref _SelectedBackgroundFilePath, value);
        }

        [JsonProperty]
        public ObservableCollection<SpeechModel> RecentSpeeches
        {
            get => _RecentSpeeches;
            set => this.RaiseAndSetIfChanged(ref _RecentSpeeches, value);
        }

        /// <summary>
        /// Reads the file; a missing or unreadable file gives empty settings that save to it.
        /// </summary>
        public static SpeechSettings Load(string filePath)
        {
            SpeechSettings settings = null;
            if (Fennedor.Helpers.IO.File.Exists(filePath))
            {
                JsonHelperResult<SpeechSettings> load;
                lock (fileLock)
                {
                    load = JsonHelper.ReadFromFile<SpeechSettings>(filePath);
                }
                if (load.Successful)
                    settings = load.Data;
            }

            settings = settings ?? new SpeechSettings();
            if (settings.RecentSpeeches == null)
                settings.RecentSpeeches = new ObservableCollection<SpeechModel>();
            settings.FilePath = filePath;
            return settings;
        }

        /// <summary>The public settings, in the public projects folder.</summary>
        public static Task<SpeechSettings> LoadAsync()
        {
            string filePath = Path.Combine(AppInfo.Instance.PublicProjectsRootFolder, "Settings", FileName);
            return Task.Run(() => Load(filePath));
        }

        public Task<bool> SaveAsync()
        {
            return Task.Run(() =>
            {
                string dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir))
                    Fennedor.Helpers.IO.Directory.CreateDirectory(dir);

                lock (fileLock)
                {
                    return JsonHelper.WriteToFile(FilePath, this).Successful;
                }
            });
        }
    }
}
