using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// The saved layouts of the open workspace's Stage (its stage layouts folder), sorted by name
    /// as LayoutService keeps them, and the writing of a layout file.
    /// </summary>
    public class StageLayoutsViewModel : ReactiveObject, IEnableLogger
    {
        public const string StageLayoutsFolderName = "stageLayouts";

        public ObservableCollection<LayoutModel> RecentLayouts { get; } = new ObservableCollection<LayoutModel>();

        /// <summary>Reads the layouts of the open workspace in the background and then shows them.</summary>
        public async void LoadRecentList()
        {
            try
            {
                var stage = Locator.Current.GetService<IShellContentViewModel>()?.StageViewModel;
                if (stage == null)
                    return;
                var stageDataFolder = await stage.GetStageDataFolderAsync();
                if (stageDataFolder == null)
                    return;
                var folder = Path.Combine(stageDataFolder, StageLayoutsFolderName);
                var layouts = await Task.Run(() => StageLayoutLoader.LoadAll(folder));
                await UIThreadHelper.RunAsync(() =>
                {
                    RecentLayouts.Clear();
                    foreach (var layout in layouts.OrderBy(x => x.Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase))
                        RecentLayouts.Add(layout);
                });
            }
            catch (Exception e)
            {
                this.Log().Error(e, "Loading the stage layouts failed");
            }
        }

        /// <summary>Writes the layout as JSON to <paramref name="layoutPath"/>; false when it could not be written.</summary>
        public async Task<bool> SaveLayoutToRecentFolderAsync(string layoutPath, LayoutModel layout)
        {
            if (string.IsNullOrWhiteSpace(layoutPath) || layout == null)
                return false;
            try
            {
                var folder = Path.GetDirectoryName(layoutPath);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                var json = JsonConvert.SerializeObject(layout, Formatting.Indented);
                return await Fennedor.Helpers.IO.File.WriteAllTextAsync(layoutPath, json);
            }
            catch (Exception e)
            {
                this.Log().Error(e, "Saving the stage layout failed: " + layoutPath);
                return false;
            }
        }
    }
}
