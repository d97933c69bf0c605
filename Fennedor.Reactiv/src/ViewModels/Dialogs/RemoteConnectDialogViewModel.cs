using System;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// The remote connect popup of the shell (ShowRemoteConnectPopupEvent): shows the address a
    /// phone opens to reach the wireless keyboard. Show makes it visible and reads the address
    /// from the keyboard service; CloseDialog (a tap outside the card) hides it and calls back
    /// the shell, Hide only hides it.
    /// </summary>
    public class RemoteConnectDialogViewModel : ReactiveObject, IEnableLogger
    {
        private Action dismissed;

        public RemoteConnectDialogViewModel()
        {
            CloseDialog = ReactiveCommand.Create(() =>
            {
                var callback = dismissed;
                Hide();
                callback?.Invoke();
            });
        }

        public ReactiveCommand<Unit, Unit> CloseDialog { get; }

        private bool isVisible;
        public bool IsVisible
        {
            get => isVisible;
            private set => this.RaiseAndSetIfChanged(ref isVisible, value);
        }

        private string keyboardUrl;
        public string KeyboardUrl
        {
            get => keyboardUrl;
            private set => this.RaiseAndSetIfChanged(ref keyboardUrl, value);
        }

        public void Show(Action onDismissed)
        {
            dismissed = onDismissed;
            IsVisible = true;
            Task.Run(() =>
            {
                try
                {
                    KeyboardUrl = ServiceManager.Keyboard.HtmlKeyboardUrl;
                }
                catch (Exception e)
                {
                    this.Log().Warn(e, "Wireless keyboard address could not be read");
                }
            });
        }

        public void Hide()
        {
            dismissed = null;
            IsVisible = false;
        }
    }
}
