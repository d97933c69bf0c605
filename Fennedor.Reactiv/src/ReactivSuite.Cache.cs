using System.Threading.Tasks;
using Splat;
using Fennedor.Reactiv.Cache;
using IODirectory = Fennedor.Helpers.IO.Directory;

namespace Fennedor.Reactiv
{
    public static partial class ReactivSuite
    {
        /// <summary>
        /// For an Office document, makes sure its backing PDF is there and not older than the
        /// document; the PDF is made by the cache service while it makes the thumbnail (see
        /// ReactivCacheCreatorOffice). True when the backing file is current. Other files need
        /// none: true at once.
        /// </summary>
        public static Task<bool> EnsureBackingFile(string filePath)
        {
            if (!IsOfficeFile(filePath))
                return Task.FromResult(true);

            return Task.Run(async () =>
            {
                var backing = GetBackingFilePath(filePath);
                if (IsBackingFileCurrent(filePath, backing))
                    return true;

                var cacheService = Locator.Current.GetService<IReactivCacheService>();
                if (cacheService == null)
                    return false;
                await IODirectory.CreateDirectoryAsync(GetCacheFolderPathEx(filePath));
                await cacheService.CreateThumbnailAsync(filePath, GetThumbnailFilePath(filePath));
                return IsBackingFileCurrent(filePath, backing);
            });
        }
    }
}
