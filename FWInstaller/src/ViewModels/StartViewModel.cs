using System;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using System.Reactive.Disposables;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace FWInstaller.ViewModels
{
    /// <summary>
    /// Welcome page: shows the application version and clears any device selection.
    /// </summary>
    public class StartViewModel : WizardPageViewModel
    {
        bool disposed = false;

        //HACK:This ctor is purely for XAML designer support.
        [Obsolete("Use only for designer support")]
        public StartViewModel()
            : this(null, () => GetApplicationVersionNumber())
        {
        }

        public StartViewModel(WizardViewModel wzvm)
            : this(wzvm, () => GetApplicationVersionNumber())
        {
        }

        readonly CompositeDisposable disposables = new CompositeDisposable();

        /// <summary>
        /// The version provider is injected so callers can supply the text. It is read once, at
        /// construction.
        /// </summary>
        public StartViewModel(WizardViewModel wzvm, Func<string> getApplicationVersionInfo)
            : base(wzvm, PackIconKind.Panorama, "TabName_Introduction")
        {
            // update the application version info that we got from our function reference
            version = getApplicationVersionInfo.Invoke();

            // When we get the start page we want to make sure we are not trying to load firmware for
            // a specific device, so clear the current device selection.
            this.WhenActivated((d) =>
            {
                // Runs on every activation, so going back to this page always drops the selected
                // touch frame.
                if (DeviceInfo.HasDeviceSelection)
                {
                    DeviceInfo.CurrentTouchFrame = null;
                }

                Disposable
                    .Create(() => { /* handle deactivation perhaps */ })
                    .DisposeWith(d);
            });
        }

        public override bool CanPressExit => true;
        /// <summary>
        /// This is the first page, so there is nothing to go back to.
        /// </summary>
        public override bool CanPressBack => false;
        public override bool CanPressNext => true;

        string version;
        public string Version { get => version; private set => this.RaiseAndSetIfChanged(ref version, value); }


        // Get the application version number at run-time
        private static string GetApplicationVersionNumber()
        {
            // Can be null outside a normal application start. The version is then an empty string.
            Assembly assembly = Assembly.GetEntryAssembly();
            if (assembly != null)
            {
                FileVersionInfo fileVersionInfoObject = FileVersionInfo.GetVersionInfo(assembly.Location);
                if(fileVersionInfoObject != null)
                {
                    return fileVersionInfoObject.ProductVersion.ToString();
                }
            }

            return String.Empty;
        }

        #region IDisposable Support
        /// <summary>
        /// Subscriptions are released only once, but base cleanup always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }

                disposed = true;
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
