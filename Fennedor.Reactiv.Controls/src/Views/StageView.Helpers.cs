using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Splat;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
    public partial class StageView
    {
        /// <summary>
        /// Keeps the annotation layer on the stage's current annotation view model (the camera
        /// background's): the stage's pointer and toolbar code reads it from AnnotationControl.DataContext.
        /// </summary>
        private void vmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(StageViewModel.AnnotationViewModel) && sender is StageViewModel vm)
            {
                AnnotationControl.DataContext = vm.AnnotationViewModel;
            }
        }

        /// <summary>The stage's view model, read on the UI thread (TUIO events arrive on other threads).</summary>
        private StageViewModel GetViewModel()
        {
            return Dispatcher.CheckAccess() ? ViewModel : Dispatcher.Invoke(() => ViewModel);
        }

        /// <summary>Removes every item of the canvas (with its remove animation); nothing for a missing canvas.</summary>
        private static void RemoveAllItemsFromScatterView(ScatterView scatterView)
        {
            scatterView?.RemoveAll();
        }

        /// <summary>
        /// The TUIO/automation folders: a resolved workspace root's "_stageData" folder, else the
        /// open workspace's stage data folder (then without a root).
        /// </summary>
        private async Task<(string stageMetaFolder, string workspaceRoot)> ResolveTuioWorkspacePathsAsync()
        {
            string workspaceRoot = GetTuioWorkspaceRoot();
            string stageMetaFolder = !string.IsNullOrWhiteSpace(workspaceRoot)
                ? Path.Combine(workspaceRoot, ReactivSuite.StageDataFolderName)
                : await (Locator.Current.GetService<IShellContentViewModel>()?.StageViewModel?.GetStageDataFolderAsync() ?? Task.FromResult<string>(null));
            return (stageMetaFolder, workspaceRoot);
        }
    }
}
