/*
 * Drives the serial-entry step of the offer redemption dialog: it tracks the typed hardware
 * serial, picks a display from the machine configuration and exposes it for binding. The
 * constructor subscribes to EnteredSerialNumber and then starts RefreshAvailableHardware. That
 * method reads the configuration on a thread-pool task, records the matching displays and the
 * selected display in the shared activation data, and finally builds CurrentRedeemableDisplay on
 * the UI dispatcher. SectionComplete needs both a non-blank serial and a non-null
 * CurrentRedeemableDisplay at the moment the serial changes.
 */
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Disposables;
using Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    public class RedeemOfferViewModel : WizardViewModelBase
    {
        /// <summary>
        /// Shared with the rest of the activation dialog; this step writes the serial, the valid
        /// displays and the chosen display into its CouponInfo.
        /// </summary>
        private ActivationDialogViewModel.ActivationModels activationData;

        /// <summary>
        /// Loaded from a pack URI in the resources assembly each time the view model is
        /// constructed; the setter lets a view replace it with change notification.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource _DetectHardwareImage = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/Mivatix_VideoBackPanel.png"));

        public System.Windows.Media.Imaging.BitmapSource DetectHardwareImage
        {
            get => _DetectHardwareImage;
            set
            {
                this.RaiseAndSetIfChanged(ref _DetectHardwareImage, value);
            }
        }

        public RedeemOfferViewModel(ActivationDialogViewModel.ActivationModels activationData)
        {
            this.activationData = activationData;
            // WhenAnyValue emits the current value on subscription, so right after construction
            // SerialIsValid and SectionComplete are both false because the serial starts null.
            this.WhenAnyValue(x => x.EnteredSerialNumber).Subscribe(serialEntered =>
            {
                SerialIsValid = !string.IsNullOrWhiteSpace(serialEntered);
                if (SerialIsValid)
                {
                    // A blank entry leaves the last valid serial in CouponInfo untouched rather
                    // than clearing it.
                    this.activationData.CouponInfo.HardwareSerialNumber = serialEntered;
                }

                // Evaluated on each serial change, using whatever CurrentRedeemableDisplay holds
                // at that moment.
                SectionComplete = SerialIsValid && CurrentRedeemableDisplay != null;
            }).DisposeWith(disposables);

            // Returns at once; the display is filled in later on the UI thread.
            RefreshAvailableHardware();
        }

        private bool _SerialIsValid = false;

        public bool SerialIsValid
        {
            get => _SerialIsValid;
            set
            {
                this.RaiseAndSetIfChanged(ref _SerialIsValid, value);
            }
        }

        private string _EnteredSerialNumber;

        public string EnteredSerialNumber
        {
            get => _EnteredSerialNumber;
            set
            {
                this.RaiseAndSetIfChanged(ref _EnteredSerialNumber, value);
                this.RaisePropertyChanged(nameof(EnteredSerialNumber));
            }
        }

        private RedeemableDisplay _CurrentRedeemableDisplay = null;

        public RedeemableDisplay CurrentRedeemableDisplay
        {
            get => _CurrentRedeemableDisplay;
            set
            {
                this.RaiseAndSetIfChanged(ref _CurrentRedeemableDisplay, value);
            }
        }

        public void RefreshAvailableHardware()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                var conf = Fennedor.Reactiv.ProxyClasses.EventLogHelper.Instance.GetConfigData();
                var validDisplays = new System.Collections.Generic.List<Fennedor.Reactiv.Models.MachineConfig.DisplayModel>();
                var badDisplays = new System.Collections.Generic.List<Fennedor.Reactiv.Models.MachineConfig.DisplayModel>();

                // A display counts as valid only when VendorCode and VendorName both equal the
                // literal checked here; each valid one is also appended to
                // CouponInfo.ValidDisplays.
                foreach (var display in conf.Displays)
                {
                    if (display.VendorCode == "OPT" && display.VendorName == "OPT")
                    {
                        validDisplays.Add(display);
                        this.activationData.CouponInfo.ValidDisplays.Add(display);
                    }
                    else
                    {
                        badDisplays.Add(display);
                    }
                }

                // Example: with displays [other, validA, validB] the selection is validA; with
                // [other1, other2] it falls back to other1; with no displays at all it is null.
                if (validDisplays.Count() > 0)
                {
                    var currentDisplay = validDisplays.FirstOrDefault();
                    this.activationData.CouponInfo.SelectedDisplay = currentDisplay;
                }
                else
                {
                    //pick the first display
                    this.activationData.CouponInfo.SelectedDisplay = badDisplays.FirstOrDefault();
                }

                // Property changes bound to the view must be raised on the UI thread, so the
                // result is marshalled through the dispatcher at ContextIdle priority; with no
                // display selected the current value is left as it was.
                System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (this.activationData.CouponInfo.SelectedDisplay == null) return;
                    this.CurrentRedeemableDisplay = new RedeemableDisplay()
                    {
                        VenderName = this.activationData.CouponInfo.SelectedDisplay.VendorName,
                        VenderCode = this.activationData.CouponInfo.SelectedDisplay.VendorCode,
                        ModelName = this.activationData.CouponInfo.SelectedDisplay.ModelName,
                        ProductCode = this.activationData.CouponInfo.SelectedDisplay.ManufacturerProductCode.ToString(),
                        SerialNumber = this.activationData.CouponInfo.SelectedDisplay.SerialNumber
                    };
                }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            });
        }
    }
}
