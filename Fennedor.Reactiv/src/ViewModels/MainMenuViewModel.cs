/*
 * Reacts to main-menu events for this view model. A culture change or app change refreshes the tab
 * titles, and a license change sets whether the license is shown as valid. Picking a folder starts
 * the workspace wizard in new-from-folder mode, and LocationsHelper remembers the last chosen
 * folder. The app-change handler also sets IsStage and the localized labels of the enter and
 * add-workspace buttons.
 */
using DocumentFormat.OpenXml.Office.Word;
using DocumentFormat.OpenXml.Office2010.ExcelAc;
using DynamicData.Binding;
using DynamicData.Diagnostics;
using Microsoft.Win32;
using ReactiveUI;
using System;
using System.Management.Automation;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Transitionals.Controls;
using Fennedor.Helpers;
using Fennedor.Reactiv.Controls;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Scribble.Events;
using Fennedor.Services.WindowsServices;

namespace Fennedor.Reactiv.ViewModels
{
    public partial class MainMenuViewModel : ReactiveObject, IActivatableViewModel, IDisposable
    {
        private void LocalizationSelectedValueChanged(System.Globalization.CultureInfo culture)
        {
            SetTabTitles();
        }

        private void RunMarketPlaceSamplesCheck()
        {
            CheckMarketPlaceSamples();
        }

        private async Task CreateWorkspaceFromFolderAsync()
        {
            var locations = new LocationsHelper();
            // The load result is kept so the chosen folder is written back only when loading
            // succeeded; LastWorkspaceFolder still seeds the folder picker either way.
            bool loaded = await locations.Load();
            string workspacePath = await FileExplorer.SelectFolderAsync(this, locations.LastWorkspaceFolder);
            // A null, empty or whitespace path, such as from a cancelled picker, ends the method
            // without saving or opening the wizard.
            if (!string.IsNullOrWhiteSpace(workspacePath))
            {
                if (loaded)
                {
                    locations.LastWorkspaceFolder = workspacePath;
                    await locations.Save();
                }
                // The wizard opens only after the save has been awaited, so the remembered folder
                // is already stored when it starts.
                await OpenAddEditWorkspaceWizard(workspacePath, WorkspaceEditMode.NewWorkspaceFromFolder, null, null);
            }
        }

        private void LicenseValidChanged(bool valid)
        {
            // A cancelled plan overrides the incoming value, so ShowLicenseValid stays false even
            // when valid is true.
            if (Fennedor.Reactiv.AppInfo.Instance.ZohoPlanCancelled)
            {
                ShowLicenseValid = false;
                return;
            }
            ShowLicenseValid = valid;
        }

        private void CurrentAppChanged(AppID app)
        {
            // This branches on AppInfo's current app, not on the app passed in. Any app other than
            // Whiteboard or Stage keeps the previous IsStage and button texts.
            if (Fennedor.Reactiv.AppInfo.Instance.CurrentApp == AppID.Whiteboard)
            {
                IsStage = false;
                EnterWorkspaceBtnText = LocalizationProviderHelper.GetLocalizedValue<string>("EnterWhiteboard");
                AddNewWorkspaceBtnText = LocalizationProviderHelper.GetLocalizedValue<string>("CreateNewWhiteboard");
            }
            else if (Fennedor.Reactiv.AppInfo.Instance.CurrentApp == AppID.Stage)
            {
                IsStage = true;
                EnterWorkspaceBtnText = LocalizationProviderHelper.GetLocalizedValue<string>("EnterWorkspace");
                AddNewWorkspaceBtnText = LocalizationProviderHelper.GetLocalizedValue<string>("CreateNewWorkspace");
            }
            // Tab titles are refreshed on every call, including when neither branch matched.
            SetTabTitles();
        }
    }

}
