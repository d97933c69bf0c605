/*
 * Deletes a presentation's workspace after the user confirms, and resets a presentation's
 * thumbnail caches. Confirmation runs as an interaction on the UI thread, and the deletion then
 * runs under the active user's impersonation. On success, signed-in users lose the item from the
 * private list; other users lose it from the public list, along with any matching marketplace zip
 * and, for quick presentations, their root folders. The thumbnail reset saves player settings
 * under the workspace lock, then releases the lock and closes the presentation menu. It then
 * deletes cache folders under the first root path and reports the outcome in a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using ReactiveUI;
using Fennedor.Core;
using Fennedor.Helpers;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Interfaces;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.Models.UserManagement;

using DynamicData;

using Splat;

using Fennedor.Reactiv.Resources;
using Fennedor.Services;

using System.Reactive.Disposables;
using Fennedor.Helpers.IO;

using CefSharp;

namespace Fennedor.Reactiv.ViewModels
{
    public partial class MainMenuViewModel : ReactiveObject, IActivatableViewModel, IDisposable
    {
        private async Task ConfirmDeletePresentationAsync(PresentationModel pres)
        {
            Splat.Locator.Current.GetService<Fennedor.Services.IStandardMessageBoxService>();
            // IsHeld is cleared before the dialog opens, so it stays false whether or not the user
            // confirms.
            pres.IsHeld = false;

            // A true result from the interaction handler means the user confirmed. Any other
            // answer leaves the presentation untouched.
            if (await UIThreadHelper.Run(() => this.ConfirmDeleteWorkspace.Handle(pres)))
            {
                await AppInfo.Instance.ActiveUser.Impersonate(() => ProcessDeletePresentation(pres));
            }
        }

        public async Task ProcessDeletePresentation(PresentationModel pres)
        {
            string path = pres.FullName;
            if (!string.IsNullOrWhiteSpace(path))
            {
                // Whitespace is trimmed first, then surrounding quotes, so ` "a.pres" ` becomes
                // `a.pres`. A null or blank path is passed on unchanged.
                path = path.Trim().Trim('"');
            }

            bool deleted = false;
            try
            {
                deleted = await Fennedor.Helpers.IO.File.DeleteAsync(path);
            }
            catch (Exception ex)
            {
                // A thrown exception is logged and counts as a failed delete, so the warning below
                // is still shown.
                LogHost.Default.Error(ex, "Workspace delete failed: " + path, nameof(ProcessDeletePresentation));
                deleted = false;
            }

            if (!deleted)
            {
                var ssb = Splat.Locator.Current.GetService<Fennedor.Services.IStandardMessageBoxService>();
                // If no message box service is registered, the failure is only logged, or is
                // silent when DeleteAsync returned false.
                if (ssb != null)
                {
                    await ssb.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("DeleteFileError"), LocalizationProviderHelper.GetLocalizedValue<string>("FileSystemError"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning, true);
                }
            }
            else
            {
                // Signed-in users own private presentations. Every other user works from the
                // public list, which also carries the marketplace and quick-presentation cleanup.
                if (this.AppInfo.ActiveUser is ISignedInUser)
                {
                    // The Contains check means Remove only runs for an item that is actually in
                    // the list.
                    if (this.PrivatePresentations.Items.Contains(pres)) this.PrivatePresentations.Remove(pres);
                    this.CurrentSignedInUserPresentation = null;
                }
                else
                {
                    if (this.PublicPresentations.Items.Contains(pres)) this.PublicPresentations.Remove(pres);
                    // A marketplace entry matches when its StageFilePath equals the presentation's
                    // ShortName. Only the first match is used.
                    var marketplacePresToDelete = this.MarketplacePresentations.Where(sam => sam.StageFilePath == pres.ShortName).FirstOrDefault();
                    if (marketplacePresToDelete != null)
                    {
                        System.IO.File.Delete(System.IO.Path.Combine(AppInfo.Instance.MarketplaceDownloadedPresentationsPath, marketplacePresToDelete.ZipFilename));
                    }
                    this.CurrentPresentation = null;

                    // Quick presentations also lose each root project folder, deleted recursively.
                    // Folders that no longer exist are skipped.
                    if (pres.Type == PresentationType.Quick)
                    {
                        foreach (var quickPresPath in pres.RootProjectPaths)
                        {
                            if (await Fennedor.Helpers.IO.Directory.ExistsAsync(quickPresPath))
                            {
                                await Fennedor.Helpers.IO.Directory.DeleteAsync(quickPresPath, true);
                            }
                        }
                    }
                }
            }
        }

        private async Task ResetPresentationThumbnailsAsync(PresentationModel pres)
        {
            // If the first root folder is missing, the busy flags are cleared and the method
            // returns without showing any message.
            if (!Fennedor.Helpers.IO.Directory.Exists(pres.RootProjectPaths.FirstOrDefault()))
            {
                pres.ShowBusy = false;
                pres.IsHeld = false;
                return;
            }

            // When the lock cannot be taken, no caches are touched and ShowBusy and IsHeld are
            // cleared.
            if (!await this.workspaceLock.Lock(pres.RootProjectPaths.FirstOrDefault()))
            {
                pres.ShowBusy = false;
                pres.IsHeld = false;
                await ShowPresentationLockedDialog();
                return;
            }

            // Settings are saved while the lock is held. The lock is released before the menu is
            // cancelled and the cache deletion starts.
            await this.PlayerSettings.SaveAsync();
            await this.workspaceLock.UnlockAsync();
            await this.CancelPresentationMenu.Execute(pres);

            var user = AppInfo.Instance.ActiveUser;
            bool reset = await user.Impersonate(async () =>
            {
                // An empty root path list yields false, which leads to the warning message below.
                if (pres.RootProjectPaths.Count == 0)
                {
                    return false;
                }

                // Cache deletion runs on the thread pool. Any exception becomes a false result
                // instead of propagating.
                return await Task.Run(async () =>
                {
                    try
                    {
                        await FileHelper.FindAndDeleteCacheFolders(pres.RootProjectPaths[0]);
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                });
            });

            var ssb = Splat.Locator.Current.GetService<Fennedor.Services.IStandardMessageBoxService>();
            if (reset)
            {
                await ssb.ShowMessageBoxAsync(NonTranslatedStrings.ThumbnailsReset, StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);
            }
            else
            {
                // The warning text joins two localized strings with ": " between them.
                await ssb.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("DeleteFileError") + ": " + LocalizationProviderHelper.GetLocalizedValue<string>("ResetThumbnails"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning, true);
            }

            // ShowBusy is cleared on the UI thread only after the message box call returns.
            await UIThreadHelper.RunAsync(async () =>
            {
                pres.ShowBusy = false;
                await Task.Delay(0);
            });
        }
    }
}
