using System;
using System.Reactive.Disposables;
using ReactiveUI;
using Fennedor.Services;
using Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// The activation dialog (ActivationDialogView), shown in the window's DialogHost. It starts
    /// with the update check (busy until it ends); the view hands over to the updater while an
    /// update downloads. The result tells whether the dialog ended with an activation.
    /// </summary>
    public class ActivationDialogViewModel : ReactiveObject<bool>, IDialogHostSessionRequired, IDisposable
    {
        /// <summary>
        /// The data the activation pages fill in, as sent with a trial key request.
        /// </summary>
        public class ActivationModels
        {
            public ActivationUserInfoViewModel UserInfo { get; set; }

            public ActivationDealerInfoViewModel DealerInfo { get; set; }

            public ActivationSystemInfoViewModel SystemInfo { get; set; }

            public ActivationRedeemCouponViewModel CouponInfo { get; set; }

            public ActivationGetKeyViewModel GetKeyViewModel { get; set; }
        }

        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly UpdatePendingViewModel updateCheck = new UpdatePendingViewModel();

        private bool _IsViewHostVisible;
        private bool _IsNavigationButtonsVisible;
        private bool _IsMainDialogVisible = true;
        private bool _UpdateIsDownloading;
        private bool _UpdateDownloadAndReady;
        private bool _ShowBusy = true;

        public ActivationDialogViewModel()
        {
            updateCheck.WhenAnyValue(x => x.UpdateIsDownloading)
                .Subscribe(x => UpdateIsDownloading = x)
                .DisposeWith(disposables);
            updateCheck.WhenAnyValue(x => x.UpdateDownloadAndReady)
                .Subscribe(x => UpdateDownloadAndReady = x)
                .DisposeWith(disposables);

            // Busy until the check ends; when an update downloads, the view takes over from here.
            updateCheck.CheckOrRunUpdate().ContinueWith(t =>
            {
                if (t.Status != System.Threading.Tasks.TaskStatus.RanToCompletion || !t.Result)
                    ShowBusy = false;
            });
        }

        public IDialogHostSession Session { get; set; }

        public bool IsViewHostVisible { get => _IsViewHostVisible; set => this.RaiseAndSetIfChanged(ref _IsViewHostVisible, value); }

        public bool IsNavigationButtonsVisible { get => _IsNavigationButtonsVisible; set => this.RaiseAndSetIfChanged(ref _IsNavigationButtonsVisible, value); }

        public bool IsMainDialogVisible { get => _IsMainDialogVisible; set => this.RaiseAndSetIfChanged(ref _IsMainDialogVisible, value); }

        public bool UpdateIsDownloading { get => _UpdateIsDownloading; set => this.RaiseAndSetIfChanged(ref _UpdateIsDownloading, value); }

        public bool UpdateDownloadAndReady { get => _UpdateDownloadAndReady; set => this.RaiseAndSetIfChanged(ref _UpdateDownloadAndReady, value); }

        public bool ShowBusy { get => _ShowBusy; set => this.RaiseAndSetIfChanged(ref _ShowBusy, value); }

        public void Dispose()
        {
            disposables.Dispose();
        }
    }
}
