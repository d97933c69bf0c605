/*
 * Hosts the speech menu and resets its view model each time the view is activated. It clears the
 * device-selection flags on the dialog view model and the current file and recent speech
 * selections. It shows the freemium banner when the app reports a cancelled plan. It also answers
 * the view model's background-media freemium interaction by showing the popup on the lobby element
 * that matches the private or local tab.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Reactiv.ViewModels.Speech;
using Splat;
using ReactiveUI;
using Fennedor.Reactiv.Models;
using System.Reactive.Linq;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls.Views.Speech
{
    /// <summary>
    /// Interaction logic for SpeechMenuView.xaml
    /// </summary>
    public partial class SpeechMenuView : UserControl, IViewFor<SpeechMenuViewModel>
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public SpeechMenuViewModel ViewModel
        {
            get => GetValue(ViewModelProperty) as SpeechMenuViewModel;
            set => SetValue(ViewModelProperty, value);
        }

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(SpeechMenuViewModel), typeof(SpeechMenuView));

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as SpeechMenuViewModel;
        }

        public SpeechMenuView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            // The activation subscription itself goes into disposables and lasts for the control's
            // lifetime, while everything inside is scoped to each activation through d.
            this.WhenActivated((CompositeDisposable d) =>
            {
                var vm = ViewModel;

                if (vm != null)
                {
                    // The banner is only switched on here, never off, so a value set elsewhere is
                    // kept when the plan is not cancelled.
                    if (AppInfo.Instance.ZohoPlanCancelled)
                    {
                        vm.IsFreemiumBannerVisible = true;
                    }

                    // Clearing both flags and both selections means each activation starts with no
                    // device step open and nothing selected.
                    vm.DialogViewModel.IsSelectingComboDevice = false;
                    vm.DialogViewModel.IsSelectingDevice = false;
                    
                    vm.SelectedFile = null;
                    vm.SelectedRecentSpeech = null;

                    // The output is set only after the popup task completes, so whoever awaits the
                    // interaction resumes once the popup finishes; the handler is unregistered on
                    // deactivation.
                    vm.ShowBackgroundMediaFreemiumPopup.RegisterHandler(async interaction =>
                    {
                        var background = interaction.Input;
                        if (vm.IsPrivateTab)
                            await PrivatePITCHLobby.ShowBackgroundMediaFreemiumPopup(background);
                        else
                            await LocalPITCHLobby.ShowBackgroundMediaFreemiumPopup(background);

                        interaction.SetOutput(Unit.Default);
                    }).DisposeWith(d);

                }

                System.Reactive.Disposables.Disposable.Create(() =>
                {

                }).DisposeWith(d);

                }).DisposeWith(disposables);
        }
    }
}
