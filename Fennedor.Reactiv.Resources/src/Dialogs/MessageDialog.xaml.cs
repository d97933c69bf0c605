/*
 * Shows a heading and a message in a MaterialDesign DialogHost and closes the host on a button
 * click. Message has no change callback; only Heading runs code, toggling the visibility of its
 * label.
 */
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Resources.Dialogs
{
    public partial class MessageDialog : UserControl
    {

        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
            name: nameof(Message),
            propertyType: typeof(string),
            ownerType: typeof(MessageDialog)
            );

        public static readonly DependencyProperty HeadingProperty = DependencyProperty.Register(
            name: nameof(Heading),
            propertyType: typeof(string),
            ownerType: typeof(MessageDialog),
            typeMetadata: new PropertyMetadata(propertyChangedCallback: HeadingChanged));


        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public string Heading
        {
            get => (string)GetValue(HeadingProperty);
            set => SetValue(HeadingProperty, value);
        }

        private static void HeadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var messageDialog = d as MessageDialog;
            // Null or empty collapses the heading; because WPF fires this only on a real change,
            // an unset Heading leaves the label as the XAML defines it.
            messageDialog.HeadingMessage.Visibility = string.IsNullOrEmpty(messageDialog.Heading) ? Visibility.Collapsed : Visibility.Visible;
        }


        public MessageDialog() => InitializeComponent();


        /// <summary>
        /// The clicked button becomes the command parameter, so one handler can serve several
        /// buttons.
        /// </summary>
        private void ButtonClick(object sender, RoutedEventArgs e) => MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(sender, default); // These commands are internal and register themself to the DialogHost.
        // So, don't use them anywhere you don't use this control or include it somewhere.
    }
}
