/*
 * A file-save prompt whose name, directory, extension, error text, title and OK/cancel commands
 * are dependency properties. Every new SaveFileName is stripped of characters that are invalid in
 * file names or paths. While no original name is held, the incoming value is kept as the original.
 * When the text box loses focus or a button is clicked, a blank name is replaced by that original;
 * unloading forgets it, so the next value set becomes the new original.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fennedor.Helpers;
using System.Text.RegularExpressions;
using System.IO;

namespace Fennedor.Reactiv.Controls.UserControls
{
    public partial class FileRenameSavePrompt : UserControl
    {
        public FileRenameSavePrompt()
        {
            InitializeComponent();
        }

        public string SaveDialogTitle
        {
            get => (string)GetValue(SaveDialogTitleProperty);
            set => SetValue(SaveDialogTitleProperty, value);
        }

        /// <summary>
        /// The localized default is resolved once, when the static field initializes, and is shared
        /// by every instance that sets no title.
        /// </summary>
        public static readonly DependencyProperty SaveDialogTitleProperty =
            DependencyProperty.Register("SaveDialogTitle", typeof(string), typeof(FileRenameSavePrompt),
                new PropertyMetadata(LocalizationProviderHelper.GetLocalizedValue<string>("Save")));

        public string SaveDirectory
        {
            get => (string)GetValue(SaveDirectoryProperty);
            set => SetValue(SaveDirectoryProperty, value);
        }

        public static readonly DependencyProperty SaveDirectoryProperty =
            DependencyProperty.Register("SaveDirectory", typeof(string), typeof(FileRenameSavePrompt), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Holds the raw value from before stripping, so it can still contain characters the
        /// callback would remove; if the recorded value is blank, the next value replaces it.
        /// </summary>
        public string OrigFileNameValue { get; private set; }

        public string SaveFileName
        {
            get => (string)GetValue(SaveFileNameProperty);
            set => SetValue(SaveFileNameProperty, value);
        }

        /// <summary>
        /// Joins the invalid file-name and path characters; a character that appears in both lists
        /// is harmless inside a character class.
        /// </summary>
        static string regexSearch = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
        /// <summary>
        /// Regex.Escape keeps characters such as the backslash literal inside the brackets, so the
        /// pattern matches any single invalid character; "re:port?.pdf" becomes "report.pdf".
        /// </summary>
        static Regex r = new Regex(string.Format("[{0}]", Regex.Escape(regexSearch)));

        public static readonly DependencyProperty SaveFileNameProperty =
            DependencyProperty.Register("SaveFileName", typeof(string), typeof(FileRenameSavePrompt),
                new PropertyMetadata((DependencyObject o, DependencyPropertyChangedEventArgs e) =>
                {
                    FileRenameSavePrompt frsp = (FileRenameSavePrompt)o;
                    string val = (string)e.NewValue;

                    if (String.IsNullOrWhiteSpace(frsp.OrigFileNameValue))
                    {
                        frsp.OrigFileNameValue = val;
                    }

                    // Null is passed through unchanged rather than stripped.
                    val = val == null ? null : r.Replace(val, "");

                    // Writing back the cleaned value raises this callback once more with nothing
                    // left to strip; setting that same value again raises no further change, so
                    // the chain stops.
                    frsp.SaveFileName = val;
                }));

        public string SaveFileExtension
        {
            get => (string)GetValue(SaveFileExtensionProperty);
            set => SetValue(SaveFileExtensionProperty, value);
        }

        public static readonly DependencyProperty SaveFileExtensionProperty =
            DependencyProperty.Register("SaveFileExtension", typeof(string), typeof(FileRenameSavePrompt), new PropertyMetadata(string.Empty));

        public string ErrorMessage
        {
            get => (string)GetValue(ErrorMessageProperty);
            set => SetValue(ErrorMessageProperty, value);
        }

        public static readonly DependencyProperty ErrorMessageProperty =
            DependencyProperty.Register("ErrorMessage", typeof(string), typeof(FileRenameSavePrompt), new PropertyMetadata(string.Empty));

        public ICommand OkButtonCommand
        {
            get => (ICommand)GetValue(OkButtonCommandProperty);
            set => SetValue(OkButtonCommandProperty, value);
        }

        public static readonly DependencyProperty OkButtonCommandProperty =
            DependencyProperty.Register("OkButtonCommand", typeof(ICommand), typeof(FileRenameSavePrompt),
                new PropertyMetadata(null));

        public ICommand CancelCommand
        {
            get => (ICommand)GetValue(CancelCommandProperty);
            set => SetValue(CancelCommandProperty, value);
        }

        public static readonly DependencyProperty CancelCommandProperty =
            DependencyProperty.Register("CancelCommand", typeof(ICommand), typeof(FileRenameSavePrompt),
                new PropertyMetadata(null));

        public bool ShowCancelButton
        {
            get => (bool)GetValue(ShowCancelButtonProperty);
            set => SetValue(ShowCancelButtonProperty, value);
        }

        /// <summary>
        /// The cancel button flag defaults to false.
        /// </summary>
        public static readonly DependencyProperty ShowCancelButtonProperty =
            DependencyProperty.Register("ShowCancelButton", typeof(bool), typeof(FileRenameSavePrompt),
                new PropertyMetadata(false));

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            RestoreOriginalFilePath();
        }

        private void RestoreOriginalFilePath()
        {
            // Only a null or whitespace name is replaced; any other user edit is kept.
            if (String.IsNullOrWhiteSpace(SaveFileName))
                SaveFileName = OrigFileNameValue;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clearing the original lets the next SaveFileName set after a reload become the new
            // original.
            OrigFileNameValue = null;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            RestoreOriginalFilePath();
        }
    }
}
