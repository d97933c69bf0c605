/*
 * Builds the remote-connect settings page, whose Views list holds cast-related settings tabs
 * resolved from the Splat service locator: three tabs when AppInfo.IsIwbSku is true and two
 * otherwise. After the list is built, SetLanguageSize runs once when the last tab's Name first
 * changes and again on every later PlayerSettings.Language change. Each time the page is
 * activated, it disables scrolling on the SystemSettingsViewModel.
 */
using DynamicData;
using ReactiveUI;
using Splat;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;

namespace Fennedor.Reactiv.ViewModels
{
    public class SystemRemoteConnectViewModel : SettingsSelectionBase
    {
        private bool disposed;
        private CompositeDisposable disposables = new CompositeDisposable();
        [System.Obsolete("Only use for design mode support")]
        public SystemRemoteConnectViewModel() : this(new PlayerSettings())
        {}

        public AppInfo AppInfo { get; } = Fennedor.Reactiv.AppInfo.Instance;

        public SystemRemoteConnectViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "System_RemoteConnect_Title", "Cast", false)
        {
            // Tabs are built in the constructor, so Views is populated as soon as the instance
            // exists, before any activation.
            this.UpdateSettingsTabs();

            this.WhenActivated((CompositeDisposable waDisposable) =>
            {
                var systemSettingsViewModel = Locator.Current.GetService<SystemSettingsViewModel>();
                // This is set on every activation; the empty disposable registered with
                // waDisposable does nothing on deactivation, so the setting is not restored here.
                systemSettingsViewModel.ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;

                Disposable.Create(() =>
                {
                }).DisposeWith(waDisposable);
            });
        }

        public void UpdateSettingsTabs()
        {
            if(AppInfo.IsIwbSku)
            { 
                this.Views = new ObservableCollection<SettingsSelectionBase>
                {
                    Locator.Current.GetService<HtmlKeyboardSettingsViewModel>(),
                    Locator.Current.GetService<AirplaySettingsViewModel>(),
                    Locator.Current.GetService<MiracastSettingsViewModel>(),
                };
            }
            else
            { 
                this.Views = new ObservableCollection<SettingsSelectionBase>
                {
                    Locator.Current.GetService<AirplaySettingsViewModel>(),
                    Locator.Current.GetService<MiracastSettingsViewModel>(),
                };
            }

            // Views is never empty here, because both branches add at least two tabs and Miracast
            // is last in each.
            var lastTab = this.Views[this.Views.Count - 1];

            // Declared before the subscription so that the handler can dispose its own
            // subscription after the first run.
            IDisposable firstFire = null;
            // Skip(1) ignores the current Name that WhenAnyValue emits on subscribe, so only a
            // real change triggers the resize.
            firstFire = lastTab.WhenAnyValue(x => x.Name).Skip(1).Subscribe(async (x) => {await SetLanguageSize(); firstFire.Dispose(); });

            // This subscription also skips the initial value; each call to UpdateSettingsTabs adds
            // one more such subscription to disposables.
            this.PlayerSettings.WhenAnyValue(x => x.Language).Skip(1).Subscribe(async (x) => { await SetLanguageSize(); }).DisposeWith(disposables);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="SystemRemoteConnectViewModel"/> and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <see langword="true"/> to release both managed and unmanaged resources;
        /// <see langword="false"/> to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Ends the Language subscriptions; base.Dispose runs afterwards on every call,
                    // even after this class is already disposed.
                    this.disposables.Dispose();
                    this.disposables = null;

                }

                this.disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
