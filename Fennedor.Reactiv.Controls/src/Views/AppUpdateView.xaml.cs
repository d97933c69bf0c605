/*
 * Shows an update prompt for a new version and reports the user's choice back through callbacks
 * passed to the constructor. Download and Skip both close the window, then call the update
 * callback with true or false. The notes button closes the window and hands the what's-new
 * callback to the web help service. The window is its own DataContext, so IsAutoUpdate binds
 * straight to the PlayerSettings resolved from the Splat locator.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.Views
{
    public partial class AppUpdateView : MetroWindow, IEnableLogger, INotifyPropertyChanged, IDisposable
    {
        private PlayerSettings settings;

        private Action doWhatsNewCallback;
        private Action<bool> doUpdateCallback;

        private readonly string version;
        private bool disposedValue;

        public AppUpdateView(string newVersion, Action<bool> doUpdateCallback, Action callbackAfterWhatsNew)
        {
            this.doWhatsNewCallback = callbackAfterWhatsNew;
            this.doUpdateCallback = doUpdateCallback;
            version = newVersion;
            InitializeComponent();
            DataContext = this;

            // With a null or empty version the status label keeps its XAML content. Otherwise it
            // shows the localized "Version" text, the version, then the localized
            // "UpdateAvailable" text, joined by single spaces.
            if (!String.IsNullOrEmpty(newVersion))
            {
                labelStatus.Content = LocalizationProviderHelper.GetLocalizedValue<string>("Version") + " " + newVersion + " " + LocalizationProviderHelper.GetLocalizedValue<string>("UpdateAvailable");
            }

            settings = Locator.Current.GetService<PlayerSettings>();
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            btnDownload.IsEnabled = false;
            Close();
            doUpdateCallback(true);
        }

        private void btnSkip_Click(object sender, RoutedEventArgs e)
        {
            Close();
            doUpdateCallback(false);
        }

        public bool IsAutoUpdate
        {
            get
            {
                return settings.IsAutoUpdate == true;
            }
            set
            {
                if (settings.IsAutoUpdate != value)
                {
                    settings.IsAutoUpdate = value;
                }
                // PropertyChanged is raised even when the value did not change, so bound controls
                // re-read it after every set.
                OnPropertyChanged("IsAutoUpdate");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private async void btnUpdateNotes_Click(object sender, RoutedEventArgs e)
        {
            Close();
            var svc = Locator.Current.GetService<WebHelpLaunchService>();
            // The field is copied and then cleared, so only the first notes click passes the
            // callback on; any later call would pass null.
            Action callback = doWhatsNewCallback;
            doWhatsNewCallback = null;
            await svc.ShowHelp("https://docs.product.example/whats-new/", callback, false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only the settings reference is dropped here; the finalizer path (disposing
                    // false) just marks the object as disposed.
                    settings = null;
                }

                disposedValue = true;
            }
        }

        ~AppUpdateView()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
