using System;
using System.IO;
using System.Reactive;
using ReactiveUI;
using Splat;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The licence agreement dialog, shown on first launch (IsFirstLoad: accepting lets the app
    /// go on and is remembered by the caller) and from the About page. The text is the EULA.txt
    /// beside the application. Accept and decline stay disabled until the view reports that the
    /// text was read to the end (ButtonsEnabled).
    /// </summary>
    public class EULADialogViewModel : ReactiveObject, IReactiveObject<CustomMessageBoxResult>, IDialogHostSessionRequired
    {
        public const string EulaFileName = "EULA.txt";

        public EULADialogViewModel()
            : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EulaFileName))
        {
        }

        public EULADialogViewModel(string eulaPath)
        {
            EulaPath = eulaPath;
            EulaText = ReadEula(eulaPath);

            var canAnswer = this.WhenAnyValue(x => x.ButtonsEnabled);
            AcceptCommand = ReactiveCommand.Create(() => Close(CustomMessageBoxResult.OK), canAnswer);
            DeclineCommand = ReactiveCommand.Create(() => Close(CustomMessageBoxResult.Cancel), canAnswer);
        }

        public string EulaPath { get; }

        public IDialogHostSession Session { get; set; }

        public ReactiveCommand<Unit, Unit> AcceptCommand { get; }

        public ReactiveCommand<Unit, Unit> DeclineCommand { get; }

        private string eulaText;
        public string EulaText
        {
            get => eulaText;
            private set => this.RaiseAndSetIfChanged(ref eulaText, value);
        }

        private bool buttonsEnabled;
        public bool ButtonsEnabled
        {
            get => buttonsEnabled;
            set => this.RaiseAndSetIfChanged(ref buttonsEnabled, value);
        }

        private bool isFirstLoad;
        public bool IsFirstLoad
        {
            get => isFirstLoad;
            set => this.RaiseAndSetIfChanged(ref isFirstLoad, value);
        }

        private void Close(CustomMessageBoxResult result)
        {
            if (Session != null && !Session.IsEnded)
            {
                Session.Close(result);
            }
        }

        public static string ReadEula(string path)
        {
            try
            {
                if (File.Exists(path))
                    return File.ReadAllText(path);
                LogHost.Default.Warn("EULA text not found: " + path);
            }
            catch (Exception e)
            {
                LogHost.Default.Error(e, "EULA text could not be read: " + path);
            }
            return string.Empty;
        }
    }
}
