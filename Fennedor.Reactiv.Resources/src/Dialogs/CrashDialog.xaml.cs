/*
 * Shows a crash message inside a MaterialDesign DialogHost, starting as a busy indicator and
 * switching to an OK button once Message has text. Changes to Message and LogFilePath both go
 * through UpdateUiState, so the buttons match both values whatever order they are set in; Heading
 * only toggles its own label. ButtonClick either opens the log file through the shell or closes
 * the host dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.Resources.Dialogs
{
    public partial class CrashDialog : UserControl
    {
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
                name: nameof(Message),
                propertyType: typeof(string),
                ownerType: typeof(CrashDialog),
                typeMetadata: new PropertyMetadata(propertyChangedCallback: MessageChanged));

        public static readonly DependencyProperty LogFilePathProperty = DependencyProperty.Register(
                name: nameof(LogFilePath),
                propertyType: typeof(string),
                ownerType: typeof(CrashDialog),
                typeMetadata: new PropertyMetadata(propertyChangedCallback: LogFilePathChanged));

        public static readonly DependencyProperty HeadingProperty = DependencyProperty.Register(
            name: nameof(Heading),
            propertyType: typeof(string),
            ownerType: typeof(CrashDialog),
            typeMetadata: new PropertyMetadata(propertyChangedCallback: HeadingChanged));

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        /// <summary>
        /// WPF calls this only when the value really changes, so if Message is never set the
        /// buttons keep whatever visibility the XAML gives them.
        /// </summary>
        private static void MessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as CrashDialog).UpdateUiState();
        }

        public string LogFilePath
        {
            get => (string)GetValue(LogFilePathProperty);
            set => SetValue(LogFilePathProperty, value);
        }

        private static void LogFilePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as CrashDialog).UpdateUiState();
        }

        public string Heading
        {
            get => (string)GetValue(HeadingProperty);
            set => SetValue(HeadingProperty, value);
        }

        private static void HeadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var crashDialog = d as CrashDialog;
            // A null or empty heading collapses the label instead of leaving it visible and blank.
            crashDialog.HeadingMessage.Visibility = string.IsNullOrEmpty(crashDialog.Heading) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Example: Message "Failed" with LogFilePath "" hides the progress bar and shows only OK;
        /// setting a path afterwards also shows the open-log button. A whitespace-only path counts
        /// as no path.
        /// </summary>
        private void UpdateUiState()
        {

            var hasMessage = !string.IsNullOrEmpty(Message);

            IsBusyProgress.Visibility = hasMessage ? Visibility.Collapsed : Visibility.Visible;
            OkBtn.Visibility = hasMessage ? Visibility.Visible : Visibility.Collapsed;
            OpenLogBtn.Visibility = hasMessage && !String.IsNullOrWhiteSpace(LogFilePath) ? Visibility.Visible : Visibility.Collapsed;
        }

        public CrashDialog() => InitializeComponent();

        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender == OpenLogBtn)
            {
                var path = LogFilePath;
                // The path is checked again at click time because the button's visibility only
                // tests the string, not whether the file exists.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                { return; }
                try
                {
                    // UseShellExecute makes the OS open the file with its associated program
                    // instead of trying to run it as an executable.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch { } // If we can't open the log file, ignore it as the message is shown in this dialog
            }
            else
            {
                MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(sender, default); // These commands are internal and register themself to the DialogHost.
                                                                                                 // So, don't use them anywhere you don't use this control or include it somewhere.
            }
        }
    }
}
