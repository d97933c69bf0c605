using System;
using System.IO;
using System.Threading.Tasks;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.ViewModels
{
    public partial class MainMenuViewModel
    {
        /// <summary>
        /// The Quick Start workspace: its project file "Quick Start Project.stage" in the public workspaces
        /// folder (the one ShellContentViewModel.ClearQuickStartWorkspace deletes), its folder the default
        /// workspace folder in My Documents. Made when missing, then made the current presentation;
        /// with startPresentation it is also opened.
        /// </summary>
        public async Task SetupQuickStartPresentationAsync(bool startPresentation)
        {
            var user = AppInfo.Instance.ActiveUser;
            var projectFile = Path.Combine(AppInfo.Instance.PublicProjectsRootFolder, "Quick Start Project.stage");
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), AppInfo.Instance.DefaultWorkspaceName);

            PresentationModel pres = null;
            if (user.File_Exists(projectFile))
            {
                pres = await user.Impersonate(() => Presentation.LoadFromFile(projectFile));
            }
            if (pres == null)
            {
                user.Directory_CreateDirectory(folder);
                pres = new PresentationModel { Type = PresentationType.QuickStart, FullName = projectFile, ShortName = Path.GetFileNameWithoutExtension(projectFile) };
                pres.RootProjectPaths.Add(folder);
                // The folder goes in a sheet, where Presentation.LoadFromFile reads it (as the wizard writes it).
                pres.Sheets.Add(new PresentationSheetModel { Items = { new PresentationLibraryModel { Folders = { new PresentationFolderModel { Path = folder } } } } });
                await user.Impersonate(() => Presentation.SaveToFileAsync(pres));
            }

            AppInfo.Instance.CurrentPresentation = pres;
            if (startPresentation)
            {
                await ProcessStartPresentation(pres);
            }
        }
    }
}
