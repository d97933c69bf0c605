/*
 * Code-behind for a wizard page control whose constructor only builds the component tree from its
 * XAML. It declares no view model property, activation handling or dispose logic.
 */
using System.Windows.Controls;
using Fennedor.Services.Tools;
using static Fennedor.Helpers.LocalizationProviderHelper;
using WPFLocalizeExtension.Extensions;
using WPFLocalizeExtension.Engine;
using ReactiveUI;
using System.Reactive.Disposables;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for StartWizard_SelectLanguagePage.xaml
    /// </summary>
    public partial class StartWizard_SelectLanguagePage : UserControl
    {
        public StartWizard_SelectLanguagePage()
        {
            InitializeComponent();
        }
    }
}
