using System.Windows;
using Fennedor.Reactiv.Models.Settings;
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Settings the shell and the activation wizard read and store.
    /// </summary>
    public partial class PlayerSettings
    {
        private bool _SidebarCollapsed = false;

        /// <summary>
        /// The workspace side navigation was left collapsed.
        /// </summary>
        [JsonProperty]
        public bool SidebarCollapsed
        {
            get => _SidebarCollapsed;
            set => this.RaiseAndSetIfChanged(ref _SidebarCollapsed, value);
        }

        private bool _SidebarPinned = true;

        /// <summary>
        /// The workspace side navigation was left pinned open.
        /// </summary>
        [JsonProperty]
        public bool SidebarPinned
        {
            get => _SidebarPinned;
            set => this.RaiseAndSetIfChanged(ref _SidebarPinned, value);
        }

        private int _CancelScaleRotateThreshold = 0;

        /// <summary>
        /// Distance a touch must move before a canvas item starts to scale or rotate.
        /// </summary>
        [JsonProperty]
        public int CancelScaleRotateThreshold
        {
            get => _CancelScaleRotateThreshold;
            set => this.RaiseAndSetIfChanged(ref _CancelScaleRotateThreshold, value);
        }

        private Point _PopupDialogPosition;

        /// <summary>
        /// Top-left margin where the user last dragged the in-window dialogs.
        /// </summary>
        [JsonProperty]
        public Point PopupDialogPosition
        {
            get => _PopupDialogPosition;
            set => this.RaiseAndSetIfChanged(ref _PopupDialogPosition, value);
        }

        private ActivationSettingsModel _ActivationData = new ActivationSettingsModel();

        /// <summary>
        /// The activation wizard's stored contact details.
        /// </summary>
        [JsonProperty]
        public ActivationSettingsModel ActivationData
        {
            get => _ActivationData;
            set => this.RaiseAndSetIfChanged(ref _ActivationData, value);
        }
    }
}
