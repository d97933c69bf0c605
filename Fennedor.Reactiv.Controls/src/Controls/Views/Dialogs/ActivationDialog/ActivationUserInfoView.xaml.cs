/*
 * Code-behind for an activation view that ties its ViewModel to its DataContext and reformats a
 * key text box as the user types. The constructor watches ViewModel with WhenAnyValue and copies
 * each value into DataContext, keeping the subscription in a CompositeDisposable.
 * KeyText_TextChanged removes dashes, regroups the text with LicensingTools.FormatKey, drops a
 * trailing dash and limits the length to 34 characters. It then puts the caret back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Reactive.Disposables;
using Splat;
using Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog;
using ReactiveUI;

namespace Fennedor.Reactiv.Controls.Views.Dialogs.ActivationDialog
{
    /// <summary>
    /// Логика взаимодействия для ActivationUserInfoView.xaml
    /// </summary>
    public partial class ActivationUserInfoView : UserControl, IViewFor<ActivationUserInfoViewModel>
    {
        public ActivationUserInfoView()
        {
            InitializeComponent();

            // The disposables field initializer runs before this constructor body, so DisposeWith
            // already has a collection to add to.
            this.WhenAnyValue(x => x.ViewModel).BindTo(this, x => x.DataContext).DisposeWith(this.disposables);
        }

        #region IViewFor

        public ActivationUserInfoViewModel ViewModel
        {
            get { return (ActivationUserInfoViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(ActivationUserInfoViewModel), typeof(ActivationUserInfoView), new PropertyMetadata(null));

        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (ActivationUserInfoViewModel)value; }


        private System.Reactive.Disposables.CompositeDisposable disposables
            = new System.Reactive.Disposables.CompositeDisposable();


        #endregion

        private void KeyText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // https://stackoverflow.com/questions/26532795/how-to-prevent-text-jumping-to-left-while-editing-in-middle-of-text-in-wpf-texb
            var str = sender as Fennedor.Reactiv.Controls.UserControls.TextBoxIsValid;
            var text = str.Text;
            text = text.Replace("-", "");
            var caret = str.CaretIndex;
            // Records whether the caret was at the end before the text is rewritten, because
            // reformatting can change the length.
            var end = caret == str.Text.Length;
            text = Fennedor.Reactiv.Services.Licensing.LicensingTools.FormatKey(text);
            // If the formatted text ends in a dash, that dash is removed, so the box never ends on
            // a separator.
            if (text.Length > 0 && text[text.Length - 1] == '-')
            {
                text = text.Remove(text.Length - 1, 1);
            }
            // Text of 35 characters or more keeps only its first 34.
            str.Text = text.Length < 35 ? text : text.Substring(0, 34);
            if (end)
            {
                // Typing at the end keeps the caret after the last character of the reformatted
                // text.
                str.CaretIndex = str.Text.Length;
            }
            else
            {
                // Otherwise the caret goes back to its old index, even if dashes were added or
                // removed before it.
                str.CaretIndex = (caret);
                if (caret > 1 && str.Text.Length > 1 && str.Text[caret - 2] == '-')
                {
                    str.CaretIndex = (caret);
                }
            }
        }
    }
}
