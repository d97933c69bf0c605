using Fennedor.Reactiv.ViewModels;
using Newtonsoft.Json;
using ReactiveUI;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Where the scribble toolbar is docked (ToolsViewModel reads it at start and writes every change back).
    /// </summary>
    public partial class PlayerSettings
    {
        private ToolsViewModel.ToolsDockPos _ToolBarPos = ToolsViewModel.ToolsDockPos.Left;

        [JsonProperty]
        public ToolsViewModel.ToolsDockPos ToolBarPos
        {
            get => _ToolBarPos;
            set => this.RaiseAndSetIfChanged(ref _ToolBarPos, value);
        }
    }
}
