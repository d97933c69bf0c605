/*
 * Bindable holder for one redeemable hardware item, with vendor name and code, product code, model
 * name and serial number. Each property raises change notification only when a different value is
 * set, so bound views update as the item is filled in.
 */
using ReactiveUI;
using Fennedor.Reactiv;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    public class RedeemableDisplay : ReactiveObject
    {
        string _VenderName;
        string _VenderCode;
        string _ProductCode;
        string _ModelName;
        string _SerialNumber;

        public string VenderName { get => _VenderName; set => this.RaiseAndSetIfChanged(ref _VenderName, value); }
        public string VenderCode { get => _VenderCode; set => this.RaiseAndSetIfChanged(ref _VenderCode, value); }
        public string ProductCode { get => _ProductCode; set => this.RaiseAndSetIfChanged(ref _ProductCode, value); }
        public string ModelName { get => _ModelName; set => this.RaiseAndSetIfChanged(ref _ModelName, value); }
        public string SerialNumber { get => _SerialNumber; set => this.RaiseAndSetIfChanged(ref _SerialNumber, value); }
    }
}
