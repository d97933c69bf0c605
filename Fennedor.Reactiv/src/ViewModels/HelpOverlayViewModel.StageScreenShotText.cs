using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    public partial class HelpOverlayViewModel
    {
        private string stageScreenShotText;

        /// <summary>The hint shown after a stage screenshot was taken ("Screenshot - name").</summary>
        public string StageScreenShotText
        {
            get => stageScreenShotText;
            set => this.RaiseAndSetIfChanged(ref stageScreenShotText, value);
        }
    }
}
