/*
 * Downloads the sample catalogue from an Azure blob container and maps it to Sample objects. Init
 * builds the container client from the account name, key and container name inherited from Update,
 * and it must run first. Without it GetSamples hits a null client and returns an empty list.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.IO;

using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;

using System.Xml.Linq;
using System.Linq;

using Splat;

namespace Fennedor.Services.Tools.Helpers
{
    public class MarketplaceHelper : Update, IEnableLogger
    {
        public void Init()
        {
            var sharedKey = new StorageSharedKeyCredential(BlobAccountName, BlobAccountKey);
            var accountUri = "https://" + BlobAccountName + ".blob.core.windows.net";
            var options = new BlobClientOptions(BlobClientOptions.ServiceVersion.V2020_10_02);
            // With retries at zero, a failed request throws at once instead of being repeated by
            // the SDK.
            options.Retry.MaxRetries = 0;

            var client = new BlobServiceClient(new Uri(accountUri), sharedKey, options);
            this.BlobContainer = client.GetBlobContainerClient(this.BlobContainerName);
        }


        public BlobContainerClient BlobContainer { get; private set; }

        public string PreviewFileName { get; private set; }

        public async Task<List<Sample>> GetSamples(string tempPath)
        {
            return await Task.Run(() => {

                try {
                    // Clears the inherited UpdateFileName on every call, even when the download
                    // then fails.
                    this.UpdateFileName = string.Empty;
                    BlobClient downloadBlobClient = this.BlobContainer.GetBlobClient(this.VersionFileName);
                    BlobDownloadInfo file = downloadBlobClient.Download();
                    // The file name is fixed, so each call overwrites the copy left by the
                    // previous one in the same folder.
                    string tempFile = Path.Combine(tempPath, "MARKETPLACE.txt");
                    using (var stream = File.Create(tempFile)) {
                        file.Content.CopyTo(stream);
                        stream.Close();
                    }
                    var catalogue = XDocument.Parse(File.ReadAllText(tempFile));

                    var samples = new List<Sample>();
                    // Descendants finds sample elements at any depth, and a missing child gives an
                    // empty string: <sample><title>A</title></sample> yields Title "A" and four
                    // empty fields.
                    foreach (XElement sample in catalogue.Descendants("sample")) {
                        samples.Add(new Sample {
                            Title = (string)sample.Element("title") ?? string.Empty,
                            Filename = (string)sample.Element("filename") ?? string.Empty,
                            Thumb = (string)sample.Element("thumb") ?? string.Empty,
                            PresentationFilename = (string)sample.Element("presentationfilename") ?? string.Empty,
                            Description = (string)sample.Element("description") ?? string.Empty
                        });
                    }

                    return samples;
                }
                catch (RequestFailedException ex) {
                    // Failures are logged and reported as an empty list, the same result as a
                    // catalogue with no samples.
                    LogHost.Default.Error(ex, ex.Message, nameof(GetSamples));
                    return new List<Sample>();
                }
                catch (Exception ex) {
                    LogHost.Default.Error(ex, ex.Message, nameof(GetSamples));
                    return new List<Sample>();
                }
            });
        }
    }
}
