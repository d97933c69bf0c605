/*
 * Code-behind for a view that presents the deactivation code held by an
 * OfflineDeactivationViewModel. The user can copy the code to the clipboard or save it to a text
 * file, and each path sets AllowClose on the view model. A key entry box inserts a dash after each
 * group of four characters while the user types. Two buttons show and hide a help popup. The view
 * model is mirrored into DataContext, and the subscriptions are released through the dispose
 * pattern.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReactiveUI;
using Fennedor.Helpers;
using Fennedor.Reactiv.ViewModels;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using DialogResult = System.Windows.Forms.DialogResult;
using static Fennedor.Helpers.LocalizationProviderHelper;
using Fennedor.Helpers.IO;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for OfflineDeactivationView.xaml
    /// </summary>
    public partial class OfflineDeactivationView : UserControl, IViewFor<OfflineDeactivationViewModel>, IDisposable
    {

        public OfflineDeactivationViewModel ViewModel
        {
            get => (OfflineDeactivationViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as OfflineDeactivationViewModel;
        }

        // Boolean variable to track whether the Dispose has been called.
        private bool disposed = false;
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(OfflineDeactivationViewModel), typeof(OfflineDeactivationView));

        public OfflineDeactivationView()
        {
            InitializeComponent();

            // Bind the view and ViewModel
            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(disposables);

            this.WhenActivated((CompositeDisposable d) =>
            {
                Disposable.Create(() =>
                {

                }).DisposeWith(d);
            })
                .DisposeWith(disposables);
        }

        private void CopyCode_Click(object sender, RoutedEventArgs e)
        {
            // AllowClose is set straight after copying; no confirmation is involved.
            Clipboard.SetText(ViewModel.GeneratedCode);
            ViewModel.AllowClose = true;
        }

        /// <summary>
        /// This handler is async void because it is an event handler. AllowClose is set only after
        /// the write finishes and only when the user chose OK; cancelling leaves it unchanged.
        /// </summary>
        private  async void SaveCode_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
            // The suggested file name is the localized "DeactivationRequest" text plus ".txt".
            saveFileDialog1.FileName = GetLocalizedValue<string>("DeactivationRequest") + ".txt";
            var result = saveFileDialog1.ShowDialog();
            if (result == DialogResult.OK)
            {
               await File.WriteAllTextAsync(saveFileDialog1.FileName, ViewModel.GeneratedCode);
                ViewModel.AllowClose = true;
            }
        }

        /// <summary>
        /// KeyDown fires before the typed character reaches Text, so the check sees the text as it
        /// was. Backspace returns early so that deleting a dash does not add it back.
        /// </summary>
        private void KeyTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Back)
            {
                return;
            }

            string str = KeyTextBox.Text;
            int strnum = str.Replace("-", "").Length;

            // Example: "ABCD" has 4 non-dash characters and does not end in "-", so it becomes
            // "ABCD-" and the next key lands after the dash. Length 34 is seven groups of four
            // plus six dashes, so no trailing dash is added there.
            if (strnum % 4 == 0 && str.Length != 0 && str.Length != 34 && str.Substring(str.Length - 1) != "-")
            {
                KeyTextBox.Text = KeyTextBox.Text + "-";
                // Puts the caret at the end so the next character follows the new dash.
                KeyTextBox.Select(KeyTextBox.Text.Length, 1);
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            HelpPopup.Visibility = Visibility.Visible;
        }
        private void HelpCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Hidden keeps the popup's layout space, unlike Collapsed.
            HelpPopup.Visibility = Visibility.Hidden;
        }

        #region IDisposable Support

        /// <summary>
        /// The flag makes repeated calls no-ops. The subscriptions are released only on the
        /// disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                }
                disposed = true;
            }
        }

        ~OfflineDeactivationView()
        {
            // The finalizer passes false, so it only sets the flag.
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // Cleanup is done, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
