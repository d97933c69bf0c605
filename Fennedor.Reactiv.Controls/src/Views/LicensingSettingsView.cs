/*
 * Provides the licensing settings panel, where a product key is typed, reformatted as it is typed,
 * and passed to an offline deactivation dialog. The constructor mirrors the view-model into
 * DataContext, sizes the viewbox from the player's UI scale, and on each activation clears the key
 * and fades the panel in. Typing runs KeyText_TextChanged, which normalises the text and caret and
 * enables the deactivate button only while a key is present.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;

using ReactiveUI;

using Splat;

using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Controls.UserControls;
using Fennedor.Reactiv.Services.Licensing;
using Fennedor.Reactiv.ViewModels;
using Fennedor.Services;


namespace Fennedor.Reactiv.Views
{
    public partial class LicensingSettingsView : UserControl, IViewFor<ILicensingSettingsViewModel>
    {
        /// <summary>
        /// Backing store for ViewModel, so it can be set by WPF binding or XAML as well as by
        /// ReactiveUI.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(ILicensingSettingsViewModel), typeof(LicensingSettingsView));

        private CompositeDisposable disposables = new CompositeDisposable();

        public ILicensingSettingsViewModel ViewModel
        {
            get => (ILicensingSettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // A value of any other type makes the cast throw InvalidCastException.
            set => ViewModel = (ILicensingSettingsViewModel)value;
        }

        public LicensingSettingsView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext);
            var uiScaleFactor = Locator.Current.GetService<PlayerSettings>().UIScaleFactor;
            // Width limits scale with the UI factor; for example a factor of 1.5 gives 550.5 to
            // 1101.
            this.Viewbox.MinWidth = 367 * uiScaleFactor;
            this.Viewbox.MaxWidth = 734 * uiScaleFactor;
            this.WhenActivated(waDisposables =>
            {
                if (ViewModel != null)
                {
                    // An empty key leaves the button disabled, since its length is 0.
                    KeyText.Text = "";
                    DeactivateButton.IsEnabled = KeyText.Text.Length > 0;
                    UIAnimationHelper.ReleaseOpacityAnimator(mainStackPanel);
                    mainStackPanel.Opacity = 0;
                    // The fade is queued at ContextIdle, so it starts from the opacity of 0 set
                    // above once the dispatcher has finished higher-priority work such as layout
                    // and rendering.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        UIAnimationHelper.OpacityToAnimator(mainStackPanel, 1, UIAnimationHelper.SETTINGS_FADE_TIME);
                    }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
                Disposable.Create((Action)(() =>
                {
                    // Any other disposal logic when the view is deactivated
                })).DisposeWith(waDisposables);
            });
        }

        /// <summary>
        /// Deactivation is offline: the dialog turns the key typed here into a deactivation code.
        /// </summary>
        private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
        {
            var offlineDeactivation = Locator.Current.GetService<OfflineDeactivationViewModel>();
            // ProductKey must be set before the dialog is shown, and it receives the key as
            // formatted in the box, dashes included.
            offlineDeactivation.ProductKey = KeyText.Text;
            await Locator.Current.GetService<IDialogHostService>().ShowDialogAsync(offlineDeactivation);
        }

        private void KeyText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty box is always reported as valid.
            if (KeyText.Text.Length == 0) KeyText.IsValidEntry = true;
            DeactivateButton.IsEnabled = KeyText.Text.Length > 0;
            var textbox = (TextBox)sender;
            // Dashes are stripped so FormatKey gets the bare characters, and the caret index and
            // whether it sat at the end are taken before the text is replaced.
            var text = textbox.Text.Replace("-", "");
            var pos = textbox.CaretIndex;
            var atEnd = (pos == textbox.Text.Length);
            text = LicensingTools.FormatKey(text);
            // A trailing dash is dropped, so the text never ends with a separator.
            if (text.Length > 0 && text[text.Length - 1] == '-')
            {
                text = text.Remove(text.Length - 1, 1);
            }

            // Text of 35 characters or more is cut to its first 34; for example 40 characters keep
            // only 34.
            textbox.Text = text.Length < 35 ? text : text.Substring(0, 34);
            // When typing at the end, the caret follows the new end of the text; otherwise it goes
            // back to its old index.
            if (atEnd)
            {
                textbox.CaretIndex = textbox.Text.Length;
                return;
            }

            textbox.CaretIndex = pos;
            if (pos == 0) return;

            // Index pos - 2 is out of range when pos is 1 or lies past the new text, and the
            // exception this throws is swallowed.
            try
            {
                // weird code to make spaces keep cursor position
                if (textbox.Text[pos - 2] == '-') textbox.CaretIndex = pos;
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
