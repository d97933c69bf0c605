using System.Collections.ObjectModel;
using ReactiveUI;
using Fennedor.Reactiv.Models.MachineConfig;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    /// <summary>
    /// Offer (coupon) page of the activation dialog: the displays that qualify for the offer,
    /// the one chosen, and the hardware serial number sent with the offer trial key request.
    /// </summary>
    public class ActivationRedeemCouponViewModel : ReactiveObject
    {
        private DisplayModel _SelectedDisplay;
        private string _HardwareSerialNumber;

        public ObservableCollection<DisplayModel> ValidDisplays { get; } = new ObservableCollection<DisplayModel>();

        public DisplayModel SelectedDisplay { get => _SelectedDisplay; set => this.RaiseAndSetIfChanged(ref _SelectedDisplay, value); }

        public string HardwareSerialNumber { get => _HardwareSerialNumber; set => this.RaiseAndSetIfChanged(ref _HardwareSerialNumber, value); }
    }
}
