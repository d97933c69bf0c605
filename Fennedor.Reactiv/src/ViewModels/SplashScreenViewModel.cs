using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The splash window's content: the product's splash image, the start-up step shown under it
    /// (SplashScreenHelper.ShowText) and the screen the window is centred on.
    /// </summary>
    public class SplashScreenViewModel : ReactiveObject
    {
        public SplashScreenViewModel(string splashImagePath)
        {
            SplashImagePath = splashImagePath;
        }

        /// <summary>
        /// Pack URI of the splash image.
        /// </summary>
        public string SplashImagePath { get; }

        private string _Message;

        public string Message
        {
            get => _Message;
            set => this.RaiseAndSetIfChanged(ref _Message, value);
        }

        /// <summary>
        /// The screen to centre the splash on; null leaves the window where it opens.
        /// </summary>
        public int? StartScreenId { get; set; }

        /// <summary>
        /// Called once on the main thread after the splash window is shown: starts the step text
        /// empty, so the first ShowText of the start-up is what the user sees.
        /// </summary>
        public void Initialize()
        {
            Message = string.Empty;
        }
    }
}
