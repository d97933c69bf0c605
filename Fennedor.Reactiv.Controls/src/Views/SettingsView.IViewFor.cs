using System.Windows;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// The Bootstrapper registers SettingsView as IViewFor&lt;SettingsViewModel&gt;; the view model the
    /// host hands over becomes the DataContext, which the code-behind and the XAML read.
    /// </summary>
    public partial class SettingsView : IViewFor<SettingsViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(SettingsViewModel), typeof(SettingsView),
            new PropertyMetadata(null, (d, e) => ((SettingsView)d).DataContext = e.NewValue));

        public SettingsViewModel ViewModel
        {
            get => (SettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as SettingsViewModel;
        }
    }
}
