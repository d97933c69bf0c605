/*
 * Builds the list of System settings pages. Which pages appear, and in what order, depends on
 * whether AppInfo reports the IWB SKU and whether huddle is enabled. Each page view model is
 * fetched from Splat's Locator. UpdateSettingsTabs also arranges for SetLanguageSize to run after
 * the last page's Name first changes and after every later language change.
 */
using DynamicData;
using ReactiveUI;
using Splat;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Extensions;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels.Settings.Admin;
using Fennedor.Reactiv.Services;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    public class SystemSettingsViewModel : SettingsSelectionBase
    {
        [Obsolete("Only use for design mode support")]
        public SystemSettingsViewModel()
            : this(new PlayerSettings())
        {
        }

        public AppInfo AppInfo { get; } = AppInfo.Instance;

        private bool disposed;

        private CompositeDisposable disposables = new CompositeDisposable();

        public SystemSettingsViewModel(PlayerSettings playerSettings)
            : base(playerSettings, "System_Title", "Settings", false)
        {
            // The page list is built once at construction. Each further call of UpdateSettingsTabs
            // replaces Views and adds another Language subscription to disposables.
            UpdateSettingsTabs();
        }

        public void UpdateSettingsTabs()
        {
            // Ensure HuddleSettingsViewModel displays submenu
            var hsvm = Locator.Current.GetService<HuddleSettingsViewModel>();
            var selfConnectViewModel = Locator.Current.GetService<SystemRemoteConnectViewModel>();
            // These are set before the pages are listed, so the huddle and remote-connect pages
            // show a submenu whichever branch adds them.
            hsvm.HasSubMenu = true;
            selfConnectViewModel.HasSubMenu = true;

            if (AppInfo.IsIwbSku)
            {
                var fsvm = Locator.Current.GetService<FolderSettingsViewModel>();
                fsvm.HasSubMenu = true;

                Views = new System.Collections.ObjectModel.ObservableCollection<SettingsSelectionBase>
                {
                    Locator.Current.GetService<SystemSignInViewModel>(),
                    Locator.Current.GetService<SignInOptionsViewModel>(),
                    Locator.Current.GetService<SystemIdentityViewModel>(),
                    Locator.Current.GetService<ScreenRecordSettingsViewModel>(),
                    fsvm,
                    Locator.Current.GetService<SystemBrowserSettingsViewModel>(),
                    selfConnectViewModel,
                    Locator.Current.GetService<OfflineActivationDialogViewModel>(),
                };
                // The huddle page appears only when UseHuddle is true. In this branch it comes
                // after the offline activation page and before the advanced page, but in the other
                // branch it comes last.
                if (AppInfo.Instance.UseHuddle)
                {
                    Views.Add(hsvm);
                }
                Views.Add(Locator.Current.GetService<SystemAdvancedViewModel>());
                Views.Add(Locator.Current.GetService<O365CalendarSettingsViewModel>());
                Views.Add(Locator.Current.GetService<SystemExitApplicationViewModel>());
            }
            else
            {
                var srvm = Locator.Current.GetService<ScreenRecordSettingsViewModel>();
                Views = new System.Collections.ObjectModel.ObservableCollection<SettingsSelectionBase>
                {
                    Locator.Current.GetService<SystemIdentityViewModel>(),
                    srvm,
                };
                Views.Add(Locator.Current.GetService<SharedMediaSettingsViewModel>());
                Views.Add(Locator.Current.GetService<SystemBrowserSettingsViewModel>());
                Views.Add(selfConnectViewModel);
                Views.Add(Locator.Current.GetService<OfflineActivationDialogViewModel>());
                if (AppInfo.Instance.UseHuddle)
                {
                    Views.Add(hsvm);
                }
            }

            // The last page depends on the branch: SystemExitApplicationViewModel for IWB,
            // otherwise the huddle page or OfflineActivationDialogViewModel.
            var lastView = Views[Views.Count - 1];
            IDisposable firstFire = null;
            // Skip(1) drops the value WhenAnyValue sends at once on subscribe, so SetLanguageSize
            // runs on the first real change of the last page's Name. The handler then disposes its
            // own subscription, which makes it one-shot. firstFire is declared before it is
            // assigned so the lambda can refer to it.
            firstFire = lastView.WhenAnyValue(x=>x.Name).Skip(1).Subscribe(async x => 
            {
                await SetLanguageSize();
                firstFire.Dispose();

            });

            // Skip(1) is used here for the same reason: the current language is ignored and
            // SetLanguageSize runs on each later change. This subscription lasts until Dispose.
            this.PlayerSettings
                .WhenAnyValue(x => x.Language)
                .Skip(1)
                .Subscribe(async x => 
                {
                    await SetLanguageSize();
                })
                .DisposeWith(disposables);
        }

        private ScrollBarVisibility _ScrollBarVisibility;
        public System.Windows.Controls.ScrollBarVisibility ScrollBarVisibility
        {
            get => this._ScrollBarVisibility;
            set => this.RaiseAndSetIfChanged(ref this._ScrollBarVisibility, value);
        }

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
