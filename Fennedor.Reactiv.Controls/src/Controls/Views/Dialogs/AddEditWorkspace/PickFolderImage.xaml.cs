/*
 * Declares a user control whose code only loads its markup. It implements no IViewFor interface
 * and sets no DataContext in code, so its bindings use whatever DataContext it inherits or is
 * given.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Reactive.Concurrency;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive;
using System.Reactive.Threading.Tasks;
using System.Reactive.Linq;
using System.Drawing.Imaging;
using System.Windows.Media.Effects;
using Newtonsoft.Json.Linq;
using SImage = System.Drawing.Image;
using Fennedor.Reactiv.DirectX;
using Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace;

namespace Fennedor.Reactiv.Controls.Views.Dialogs.AddEditWorkspace
{
    /// <summary>
    /// View that shows a folder's title and image.
    /// </summary>
    public partial class PickFolderImage : UserControl
    {
        public PickFolderImage()
        {

            InitializeComponent();

        }
        private void HandleDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
