/*
 * View model for a graphics settings page that picks a camera video render type through three
 * mutually exclusive flags and offers GPU and camera commands. Each flag has a subscription: when
 * a flag turns true, it clears the other two and stores the matching VideoRenderCameraType in
 * PlayerSettings, then asks for a restart. On activation the flags are loaded from PlayerSettings
 * while _loadingFlags is raised, so those subscriptions neither store nor prompt. The commands and
 * subscriptions are owned by disposables and released in Dispose.
 */
#nullable enable
using ReactiveUI;
using System.Threading.Tasks;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Resources;
using Fennedor.Reactiv.Services;
using Fennedor.Services;
using Locator = Splat.Locator;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Fennedor.Reactiv.Services.Media;
using Fennedor.Reactiv.Services.UserManagement;
using System.Reactive;
using Fennedor.Helpers;
using Fennedor.Services.WindowsServices.Helpers;
using System;
using Splat;

namespace Fennedor.Reactiv.ViewModels
{
    public class GFXSettingsViewModel : SettingsSelectionBase, IActivatableViewModel
    {
        #region Private Attributes
        CompositeDisposable disposables = new();
        bool disposed = false;
        /// <summary>
        /// Starts with WinRT shown as selected, which is also the fallback the activation switch
        /// uses for unknown types.
        /// </summary>
        private bool _WinRTSelected = true;
        private bool _DirectXSelected = false;
        private bool _SoftwareSelected = false;
        private bool _loadingFlags = false;
        #endregion Private Attributes

        #region Constructor
        public GFXSettingsViewModel(PlayerSettings playerSettings) :
            base(playerSettings, "GFX", "ExpansionCard", false)
        {
            Locator.Current.GetService<PlayerSettings>();

            EnableGPU = ReactiveCommand.CreateFromTask(async () =>
            {
                await ProcessEnableGPU();
            }).DisposeWith(disposables);

            EnableCamera = ReactiveCommand.CreateFromTask(async () =>
            {
                await ProcessEnableCamera();
            }).DisposeWith(disposables);

            // WhenAnyValue emits the current value on subscription, and Skip(1) drops that
            // emission, so construction neither stores a type nor prompts. Setting the other flags
            // to false re-enters their subscriptions with false, which do nothing, so the flags
            // never loop.
            this.WhenAnyValue(x => x.WinRTSelected)
                .Skip(1)
                .Subscribe(x =>
                {
                    if (x)
                    {
                        DirectXSelected = false;
                        SoftwareSelected = false;

                        StoreRenderType(VideoRenderCameraType.WinRT);
                    }
                })
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.DirectXSelected)
                .Skip(1)
                .Subscribe(x =>
                {
                    if (x)
                    {
                        WinRTSelected = false;
                        SoftwareSelected = false;

                        StoreRenderType(VideoRenderCameraType.DirectX);
                    }
                })
                .DisposeWith(disposables);

            this.WhenAnyValue(x => x.SoftwareSelected)
                .Skip(1)
                .Subscribe(x =>
                {
                    if (x)
                    {
                        WinRTSelected = false;
                        DirectXSelected = false;

                        StoreRenderType(VideoRenderCameraType.WriteableBitmap);
                    }
                })
                .DisposeWith(disposables);

            this.WhenActivated(d =>
            {
                // Loading DirectX, for example, sets WinRTSelected false (a no-op in its
                // subscription), then sets DirectXSelected true, which fires its subscription;
                // StoreRenderType then returns early because this flag is up.
                _loadingFlags = true;
                // The finally block lowers the flag even if the service lookup or a setter throws,
                // so later user choices are still stored.
                try
                {
                switch (Locator.Current.GetService<PlayerSettings>().VideoRenderCameraType)
                {
                    case VideoRenderCameraType.WinRT:
                        WinRTSelected = true;
                        DirectXSelected = false;
                        SoftwareSelected = false;
                        break;
                    case VideoRenderCameraType.DirectX:
                        WinRTSelected = false;
                        DirectXSelected = true;
                        SoftwareSelected = false;
                        break;
                    case VideoRenderCameraType.WriteableBitmap:
                        WinRTSelected = false;
                        DirectXSelected = false;
                        SoftwareSelected = true;
                        break;
                    // InteropBitmap is shown as the software choice but is not rewritten here. It
                    // stays stored until the user picks another option, and choosing software
                    // stores WriteableBitmap.
                    case VideoRenderCameraType.InteropBitmap:
                        WinRTSelected = false;
                        DirectXSelected = false;
                        SoftwareSelected = true;
                        break;
                    // Any other stored type shows WinRT. Nothing is written back, because
                    // _loadingFlags is still raised.
                    default:
                        WinRTSelected = true;
                        break;
                }
                }
                finally
                {
                    _loadingFlags = false;
                }

                Disposable.Create(() => { }).DisposeWith(d);
            });
        }
        #endregion Constructor

        public bool WinRTSelected
        {
            get { return _WinRTSelected; }
            set { this.RaiseAndSetIfChanged(ref _WinRTSelected, value); }
        }

        public bool DirectXSelected
        {
            get { return _DirectXSelected; }
            set { this.RaiseAndSetIfChanged(ref _DirectXSelected, value); }
        }

        public bool SoftwareSelected
        {
            get { return _SoftwareSelected; }
            set { this.RaiseAndSetIfChanged(ref _SoftwareSelected, value); }
        }

        public ReactiveCommand<Unit, Unit> EnableGPU { get; private set; } = null!;
        public ReactiveCommand<Unit, Unit> EnableCamera { get; private set; } = null!;

        /// <summary>
        /// Runs on the UI thread through UIThreadHelper. Depending on the current
        /// PlayerSettings.EnableGPU value, it either sets or deletes the per-user GPU registry
        /// value, passing AppInfo's IsIwbSku. It then asks for a restart.
        /// </summary>
        private Task ProcessEnableGPU()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                bool enableGPU = Locator.Current.GetService<PlayerSettings>().EnableGPU;

                if (enableGPU)
                {
                    RegestryHelper.CurrentUser.SetGPUString(AppInfo.Instance.IsIwbSku);
                }
                else
                {
                    RegestryHelper.CurrentUser.DeleteGPUString(AppInfo.Instance.IsIwbSku);
                }

                ShowRestartPCMessage();
            });
        }

        /// <summary>
        /// The camera command changes no setting here; it only shows the restart prompt on the UI
        /// thread.
        /// </summary>
        private Task ProcessEnableCamera()
        {
            return UIThreadHelper.RunAsync(() =>
            {
                ShowRestartPCMessage();
            });
        }

        /// <summary>
        /// Stores the chosen render type and asks for a restart, unless the flags are only being
        /// set to show the stored setting.
        /// </summary>
        private void StoreRenderType(VideoRenderCameraType renderType)
        {
            // _loadingFlags is raised only around the activation switch. Without this check,
            // simply opening the page would rewrite the setting and pop up a restart prompt.
            if (_loadingFlags)
            {
                return;
            }

            Locator.Current.GetService<PlayerSettings>().VideoRenderCameraType = renderType;

            ShowRestartPCMessage();
        }

        /// <summary>
        /// Because this method is async void, callers continue before the dialog closes. The
        /// settings window is made non-closable while the restart message box is open and is made
        /// closable again after it is dismissed.
        /// </summary>
        async void ShowRestartPCMessage()
        {
            var messageBox = Locator.Current.GetService<IStandardMessageBoxService>();
            var svm = Locator.Current.GetService<SettingsViewModel>();
            svm.SetWindowClosable(false);
            await messageBox.ShowMessageBoxAsync(NonTranslatedStrings.RestartReactiv, icon: Fennedor.Services.StandardMessageBoxImage.Restart);
            svm.SetWindowClosable(true);
        }


        #region IDisposable

        /// <summary>
        /// Disposes the commands and flag subscriptions only once, guarded by disposed, and always
        /// forwards to the base Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                    disposables = null!;
                }

                disposed = true;
            }

            base.Dispose(disposing);
        }

        #endregion IDisposable
    }
}
