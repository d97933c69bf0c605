/*
 * Builds the Huddle settings page with a single child view, HuddleMeetingIDSettingsViewModel. It
 * calls SetLanguageSize once, when that child's Name first changes, and again whenever
 * PlayerSettings.Language changes. On activation it disables the scroll bar of the resolved
 * SystemSettingsViewModel.
 */
using ReactiveUI;
using Splat;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.Interfaces;

namespace Fennedor.Reactiv.ViewModels
{
    public class HuddleSettingsViewModel : SettingsSelectionBase
    {
        private bool disposed = false;

        public AppInfo AppInfo { get; } = AppInfo.Instance;

        private ScrollBarVisibility _ScrollBarVisibility;
        public ScrollBarVisibility ScrollBarVisibility
        {
            get => _ScrollBarVisibility;
            set => this.RaiseAndSetIfChanged(ref _ScrollBarVisibility, value);
        }

        private CompositeDisposable disposables = new CompositeDisposable();

        public HuddleSettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "Huddle", "AccountMultiple", false)
        {
            {
                UpdateSettingsTabs();

                // After UpdateSettingsTabs, Views holds exactly one item, so this index is 0 and
                // picks the meeting ID view.
                SettingsSelectionBase lastView = this.Views[this.Views.Count - 1];

                // Declared before assignment so the handler can dispose its own subscription.
                // Skip(1) drops the current Name emitted on subscribe, so the handler runs only on
                // the first real change and then unsubscribes.
                IDisposable firstFire = null;

                firstFire = lastView.WhenAnyValue(x => x.Name)
                .Skip(1)
                .Subscribe(async x =>
                {
                    await SetLanguageSize();

                    firstFire.Dispose();
                });

                // Skip(1) ignores the language present at construction; every later change resizes
                // again until this object is disposed.
                this.PlayerSettings.WhenAnyValue(x => x.Language)
                    .Skip(1)
                    .Subscribe(async x =>
                    {
                        await SetLanguageSize();
                    })
                    .DisposeWith(this.disposables);

                this.WhenActivated(waDisposable =>
                {
                    SystemSettingsViewModel SSVM = Locator.Current.GetService<SystemSettingsViewModel>();
                    // Sets the property on the resolved SystemSettingsViewModel, not this class's
                    // own ScrollBarVisibility.
                    SSVM.ScrollBarVisibility = ScrollBarVisibility.Disabled;
                    Disposable.Create(() => { }).DisposeWith(waDisposable);
                });
            }
        }

        public void UpdateSettingsTabs()
        {
            this.Views = new ObservableCollection<SettingsSelectionBase>
            {
                Locator.Current.GetService<HuddleMeetingIDSettingsViewModel>(),
            };
        }

        /// <summary>
        /// Releases this class's subscriptions once, then always passes the call on to the base
        /// class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    this.disposables.Dispose();
                    this.disposables = null;
                }

                disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
