/*
 * Lets the user pick an accent color. ChangeAccentColorCommand passes a color name to
 * ProcessChangeAccentColor, which writes it into PlayerSettings.AccentColor through
 * UIThreadHelper.RunAsync. The command goes into one CompositeDisposable, and Dispose releases it
 * before handing on to the base class.
 */
using DynamicData;
using ReactiveUI;
using Splat;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Extensions;
using Fennedor.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Services;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels
{
    public class AccentColorSettingsViewModel : SettingsSelectionBase
    {
        private bool disposed;

        private CompositeDisposable disposables = new CompositeDisposable();

        public AccentColorSettingsViewModel(PlayerSettings playerSettings, IWindowManager windowManager, IWindowsDialogs windowsDialogs)
            : base(playerSettings, "AccentColor", "UserInterfaceSettings_AccentColorIcon", true)
        {
            var dialogs = Locator.Current.GetService<IStandardMessageBoxService>();
            // Computed once here: true only when AppInfo has no active presentation path (null or
            // empty). Nothing in this class recalculates it.
            CanExecute = string.IsNullOrEmpty(AppInfo.Instance.ActivePresentationPath);

            ChangeAccentColorCommand = ReactiveCommand.CreateFromTask<string>(async name => { await ProcessChangeAccentColor(name); }).DisposeWith(disposables);

            // Runs on every activation of the view and sets UserInterfaceSettingsViewModel's
            // scroll bars back to Auto.
            this.WhenActivated((CompositeDisposable waDisposable) => {
                Locator.Current.GetService<UserInterfaceSettingsViewModel>().ScrollBarVisibility = ScrollBarVisibility.Auto;
            });

        }


        #region Properties

        private bool canExecute;
        public bool CanExecute
        {
            get => canExecute;
            set => this.RaiseAndSetIfChanged(ref canExecute, value);
        }


        #endregion Properties

        #region Commands

        public ReactiveCommand<string, Unit> ChangeAccentColorCommand { get; private set; }


        #endregion Commands
        public async Task ProcessChangeAccentColor(string name)
        {
            // The name is stored as given, without checks. The command's task finishes only after
            // the task from RunAsync finishes.
            await UIThreadHelper.RunAsync(()=> {
                this.PlayerSettings.AccentColor = name;
             });
        }
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The disposed flag keeps this block to one pass, so Dispose never touches the
                    // cleared field again. base.Dispose still runs on every call.
                    this.disposables.Dispose();
                    this.disposables = null;
                }

                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
