/*
 * Asks the user how to save, offering an affirmative, an alternate and a negative button whose
 * captions default to localized text. Three bool properties each drive one element's visibility
 * through their change callbacks: IsBusy the progress indicator, AlternateEnable and
 * NegativeEnable their buttons. Heading collapses its label when empty, and the button handler
 * closes the host dialog.
 */
using System.Windows;
using System.Windows.Controls;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Resources.Dialogs
{
    public partial class SaveDialog : UserControl
    {
        /// <summary>
        /// Defaults to false, so code only changes the progress indicator's visibility once IsBusy
        /// is first set to true.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            name: nameof(IsBusy),
            propertyType: typeof(bool),
            ownerType: typeof(SaveDialog),
            typeMetadata: new PropertyMetadata(defaultValue: false, propertyChangedCallback: OnIsBusyChanged));

        /// <summary>
        /// Defaults to true; because the callback runs only on a change, setting true on a fresh
        /// dialog does nothing and the button keeps its XAML visibility, while setting false
        /// collapses it.
        /// </summary>
        public static readonly DependencyProperty AlternateEnableProperty = DependencyProperty.Register(
            name: nameof(AlternateEnable),
            propertyType: typeof(bool),
            ownerType: typeof(SaveDialog),
            typeMetadata: new PropertyMetadata(defaultValue: true, propertyChangedCallback: OnAlternateEnableChanged));

        public static readonly DependencyProperty NegativeEnableProperty = DependencyProperty.Register(
            name: nameof(NegativeEnable),
            propertyType: typeof(bool),
            ownerType: typeof(SaveDialog),
            typeMetadata: new PropertyMetadata(defaultValue: true, propertyChangedCallback: OnNegativeEnableChanged));

        /// <summary>
        /// The localized default is fetched once, when the static field is initialized, and shared
        /// by every SaveDialog; set the property to override it for one instance.
        /// </summary>
        public static readonly DependencyProperty AffirmativeButtonContentProperty = DependencyProperty.Register(
            name: nameof(AffirmativeButtonContent),
            propertyType: typeof(string),
            ownerType: typeof(SaveDialog),
            typeMetadata: new PropertyMetadata(defaultValue: LocalizationProviderHelper.GetLocalizedValue<string>("SaveAs")));

        /// <summary>
        /// Like the other caption defaults, this text is looked up only once, at type
        /// initialization.
        /// </summary>
        public static readonly DependencyProperty NegativeButtonContentProperty = DependencyProperty.Register(
            name: nameof(NegativeButtonContent),
            propertyType: typeof(string),
            ownerType: typeof(SaveDialog),
            typeMetadata: new PropertyMetadata(defaultValue: LocalizationProviderHelper.GetLocalizedValue<string>("Cancel")));

        public static readonly DependencyProperty AlternateButtonContentProperty = DependencyProperty.Register(
            name: nameof(AlternateButtonContent),
            propertyType: typeof(string),
            ownerType: typeof(SaveDialog),
            typeMetadata: new PropertyMetadata(defaultValue: LocalizationProviderHelper.GetLocalizedValue<string>("Overwrite")));

        /// <summary>
        /// Registered without metadata, so it defaults to null and has no change callback.
        /// </summary>
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
            name: nameof(Message),
            propertyType: typeof(string),
            ownerType: typeof(SaveDialog));

        public static readonly DependencyProperty HeadingProperty = DependencyProperty.Register(
            name: nameof(Heading),
            propertyType: typeof(string),
            ownerType: typeof(SaveDialog),
            typeMetadata: new PropertyMetadata(propertyChangedCallback: HeadingChanged));


        public SaveDialog() => InitializeComponent();


        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public bool AlternateEnable
        {
            get => (bool)GetValue(AlternateEnableProperty);
            set => SetValue(AlternateEnableProperty, value);
        }

        public bool NegativeEnable
        {
            get => (bool)GetValue(NegativeEnableProperty);
            set => SetValue(NegativeEnableProperty, value);
        }

        public string AffirmativeButtonContent
        {
            get => (string)GetValue(AffirmativeButtonContentProperty);
            set => SetValue(AffirmativeButtonContentProperty, value);
        }

        public string NegativeButtonContent
        {
            get => (string)GetValue(NegativeButtonContentProperty);
            set => SetValue(NegativeButtonContentProperty, value);
        }

        public string AlternateButtonContent
        {
            get => (string)GetValue(AlternateButtonContentProperty);
            set => SetValue(AlternateButtonContentProperty, value);
        }

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        /// <summary>
        /// Null or empty collapses the heading label; any text makes it visible.
        /// </summary>
        private static void HeadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var saveDialog = d as SaveDialog;
            saveDialog.HeadingMessage.Visibility = string.IsNullOrEmpty(saveDialog.Heading) ? Visibility.Collapsed : Visibility.Visible;
        }

        public string Heading
        {
            get => (string)GetValue(HeadingProperty);
            set => SetValue(HeadingProperty, value);
        }

        /// <summary>
        /// Example: setting AlternateEnable to false collapses AlternateButton, and setting it back
        /// to true shows it again.
        /// </summary>
        private static void OnAlternateEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as SaveDialog).AlternateButton.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void OnNegativeEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as SaveDialog).NegativeButton.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Example: IsBusy true makes IsBusyProgress visible; false collapses it.
        /// </summary>
        private static void OnIsBusyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as SaveDialog).IsBusyProgress.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }


        /// <summary>
        /// The clicked button becomes the command parameter, so one handler can serve several
        /// buttons.
        /// </summary>
        private void ButtonClick(object sender, RoutedEventArgs e) => MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(sender, default); // These commands are internal and register themself to the DialogHost.
                                                                                                                                                       // So, don't use them anywhere you don't use this control or include it somewhere. 
    }
}
