/*
 * Holds the values bound into the About window: name and display name, the tray app, Reactiv and
 * services versions, dialog title and year, and the update and download state with its texts.
 * Every setter goes through RaiseAndSetIfChanged, which writes the backing field and raises a
 * property-changed notification only when the new value differs. Bound views therefore refresh
 * once per real change.
 */
using ReactiveUI;

namespace Fennedor.Services.TrayApp.ViewModel
{
    /// <summary>
    /// AboutView ViewModel
    /// </summary>
    public class AboutViewModel : ReactiveObject
    {
        /// <summary>
        /// Backing fields are written only through the matching setters, so no change goes without
        /// a notification.
        /// </summary>
        private string _ReactivName;
        private string _ReactivDisplayName;
        private string _ReactivVersion;
        private string _TrayAppVersion;
        private string _ServicesVersion;
        private string _AboutDialogTitle;
        private int _Year;
        private bool _UpdateAvailable;
        private string _UpdateVersion;
        private string _UpdateAvailableString;
        private string _InstallUpdateString;
        private bool _IsIWB;
        private string _IsDownloadingMessage;
        private bool _IsDownloading;

        public string ReactivName
        {
            get => _ReactivName;
            // Assigning an equal string again, including null over null, raises no notification.
            set => this.RaiseAndSetIfChanged(ref _ReactivName, value);
        }

        public string ReactivDisplayName
        {
            get => _ReactivDisplayName;
            set => this.RaiseAndSetIfChanged(ref _ReactivDisplayName, value);
        }

        public string ReactivVersion
        {
            get => _ReactivVersion;
            set => this.RaiseAndSetIfChanged(ref _ReactivVersion, value);
        }

        public string TrayAppVersion
        {
            get => _TrayAppVersion;
            set => this.RaiseAndSetIfChanged(ref _TrayAppVersion, value);
        }

        public string ServicesVersion
        {
            get => _ServicesVersion;
            set => this.RaiseAndSetIfChanged(ref _ServicesVersion, value);
        }

        public string AboutDialogTitle
        {
            get => _AboutDialogTitle;
            set => this.RaiseAndSetIfChanged(ref _AboutDialogTitle, value);
        }

        /// <summary>
        /// An int is compared by value, so setting the same year twice notifies only once.
        /// </summary>
        public int Year
        {
            get => _Year;
            set => this.RaiseAndSetIfChanged(ref _Year, value);
        }
        /// <summary>
        /// Boolean flags such as this one notify only when the value actually flips.
        /// </summary>
        public bool UpdateAvailable
        {
            get => _UpdateAvailable;
            set => this.RaiseAndSetIfChanged(ref _UpdateAvailable, value);
        }
        public string UpdateVersion
        {
            get => _UpdateVersion;
            set => this.RaiseAndSetIfChanged(ref _UpdateVersion, value);
        }
        public string UpdateAvailableString
        {
            get => _UpdateAvailableString;
            set => this.RaiseAndSetIfChanged(ref _UpdateAvailableString, value);
        }
        public string InstallUpdateString
        {
            get => _InstallUpdateString;
            set => this.RaiseAndSetIfChanged(ref _InstallUpdateString, value);
        }
        public bool IsIWB
        {
            get => _IsIWB;
            set => this.RaiseAndSetIfChanged(ref _IsIWB, value);
        }
        public string IsDownloadingMessage
        {
            get => _IsDownloadingMessage;
            set => this.RaiseAndSetIfChanged(ref _IsDownloadingMessage, value);
        }
        public bool IsDownloading
        {
            get => _IsDownloading;
            set => this.RaiseAndSetIfChanged(ref _IsDownloading, value);
        }
    }
}
