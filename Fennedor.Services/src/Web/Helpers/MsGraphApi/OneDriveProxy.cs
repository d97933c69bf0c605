/*
 * Works on the signed-in user's drive through a Graph client: it lists a folder's children with
 * retries, and it copies one folder level to a local directory. The owning MicrosoftUserProxy
 * supplies the marker file names used by that copy. One marker in each created subfolder holds the
 * drive item ID. One empty marker goes in the target folder once every child has been handled.
 */
using Microsoft.Graph;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Fennedor.Services.Web.Helpers.MsGraphApi
{
    public class OneDriveProxy
    {
        private GraphServiceClient client;
        private MicrosoftUserProxy userProxy;

        internal OneDriveProxy(GraphServiceClient client, MicrosoftUserProxy userProxy)
        {
            this.client = client;
            this.userProxy = userProxy;
        }

        public async Task<IDriveItemChildrenCollectionPage> GetFolderItems(string folderId, int retryCount = 2)
        {
            int retryIndex = 0;

            // Each failed attempt is swallowed and counted. After retryCount failures (two by
            // default) the method returns null; a retryCount of zero or less returns null without
            // calling the service.
            while (retryIndex < retryCount)
            {
                try
                {
                    // A null or empty folderId lists the drive root; any other value lists the
                    // children of the item with that ID.
                    return string.IsNullOrEmpty(folderId) ? await client.Me.Drive.Root.Children.Request().GetAsync() : await client.Me.Drive.Items[folderId].Children.Request().GetAsync();
                }
                catch
                {
                    retryIndex++;
                }
            }
            return null;
        }

        public async Task DownloadPresentationFiles(string folderId, string folderName)
        {
            var folderItem = await client.Me.Drive.Items[folderId].Children.Request().GetAsync();

            foreach (var item in folderItem)
            {
                var itemPath = Path.Combine(folderName, item.Name);

                // Items without a File facet are treated as folders: a local directory is created
                // and given the ID marker, and its contents are not fetched in this call.
                if (item.File == null)
                {
                    Directory.CreateDirectory(itemPath);
                    File.WriteAllText(Path.Combine(itemPath, userProxy.FolderIdName), item.Id);
                    continue;
                }

                try
                {
                    // Files already on disk are skipped, so a repeat call fetches only missing
                    // ones; an error on one file is swallowed and the loop continues.
                    if (!File.Exists(itemPath))
                    {
                        var stream = await client.Me.Drive.Items[item.Id ?? string.Empty].Content.Request().GetAsync(default(System.Threading.CancellationToken), HttpCompletionOption.ResponseContentRead);

                        using (var fileStream = File.Create(itemPath))
                        {
                            stream.CopyTo(fileStream);
                        }
                    }
                }
                catch
                { }
            }
            File.WriteAllText(Path.Combine(folderName, userProxy.ScannedFolderName), string.Empty);
        }


    }
}
