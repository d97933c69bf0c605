/*
 * Hosts the speech dialog, binds its view model into DataContext, and turns key releases into
 * dialog navigation. Return moves forward only when the view model's EnableNext allows it, while
 * Back steps backward whenever a view model is present.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels.Speech;

namespace Fennedor.Reactiv.Controls.Views.Speech
{
    /// <summary>
    /// Interaction logic for SpeechDialog.xaml
    /// </summary>
    public partial class SpeechDialogView : UserControl, IViewFor<SpeechDialogViewModel>
    {
        /// <summary>
        /// Owns the constructor's DataContext binding for the control's lifetime.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public SpeechDialogViewModel ViewModel
        {
            get => GetValue(ViewModelProperty) as SpeechDialogViewModel;
            set => SetValue(ViewModelProperty, value);
        }

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(SpeechDialogViewModel), typeof(SpeechDialogView));

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as SpeechDialogViewModel;
        }

        public SpeechDialogView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);
        }

        private void SpeechDialogKeyUp(object sender, KeyEventArgs e)
        {
            // The first pass only decides whether the key is one of the two navigation keys, and
            // any other key leaves early without touching the view model. The event's Handled flag
            // is never set here, so the key keeps routing.
            bool handled = false;

            if (e.Key == Key.Return)
            {
                handled = true;
            }
            else if (e.Key == Key.Back)
            {
                handled = true;
            }

            if (handled == false)
                return;

            var vm = ViewModel;
            if (vm != null)
            {
                if (e.Key == Key.Return)
                {
                    // While EnableNext is false, pressing Return does nothing.
                    if (vm.EnableNext)
                    {
                        vm.ProcessNextCommand();
                    }
                }
                else if (e.Key == Key.Back)
                {
                    vm.ProcessBackCommand();
                }
            }
        }
    }
}
