/*
 * Builds the keyboard page URL and reads embedded resources from the executing assembly for
 * HtmlKeyboardServer to serve. Resources are found by a case-insensitive suffix match on manifest
 * resource names, then returned as raw bytes or, for text, decoded and re-encoded as UTF-8. HTML
 * resources are also treated as templates: placeholders are filled from the owning server's URL,
 * title and file version, and the tab setup script is cut down to the features the server has
 * enabled. Page rendering reads live server properties, so the server rebuilds its cached page
 * whenever one of them changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Fennedor.Services.NetworkServices.Services;
using Fennedor.Services.Tools.Settings;

namespace Fennedor.Services.NetworkServices.Helpers
{
    internal class ResourceHelper
    {
        /// <summary>
        /// Owning server, read on every HTML render for URL, title, feature switches and
        /// ShadowSense status, so the page reflects the server's state at the moment of the call.
        /// </summary>
        private readonly HtmlKeyboardServer HtmlServer;

        public ResourceHelper(HtmlKeyboardServer htmlServer)
        {
            HtmlServer = htmlServer;
        }

        public string GetKeyboardUrlFromIp(string ipaddress, bool isHttps = false)
        {
            var port = NetworkSettings.KeyboardPort;
            if (port != 80) ipaddress += ":" + port;
            if (!isHttps)
            {
                return "http://" + ipaddress + "/Reactiv/";
            }
            else
            {
                return "https://" + ipaddress + "/Reactiv/";
            }
        }

        /// <summary>
        /// Takes the same text path as GetTextResource; a name ending in .html also gets template
        /// substitution.
        /// </summary>
        public byte[] GetWebPage(string resourceName)
        {
            return GetEmbeddedResourceBytes(resourceName, true);
        }

        /// <summary>
        /// Returns the resource bytes unchanged, for images and other non-text content.
        /// </summary>
        public byte[] GetBinaryResource(string resourceName)
        {
            return GetEmbeddedResourceBytes(resourceName, false);
        }

        public byte[] GetTextResource(string resourceName)
        {
            return GetEmbeddedResourceBytes(resourceName, true);
        }

        /// <summary>
        /// isText routes the stream through StreamReader and UTF-8 re-encoding; otherwise the bytes
        /// are copied as they are.
        /// </summary>
        private byte[] GetEmbeddedResourceBytes(string resourceName, bool isText)
        {
            string assemblyResToUse = null;
            try
            {
                var lowerResourceName = resourceName.ToLower();
                var assembly = Assembly.GetExecutingAssembly();
                var resources = assembly.GetManifestResourceNames();
                // Single throws InvalidOperationException when no name, or more than one name,
                // ends with the requested suffix; "keyboard.html" matches "...Pages.Keyboard.html"
                // but is ambiguous if two resource folders hold that file.
                assemblyResToUse = resources.Single(str => { return str.ToLower().EndsWith(lowerResourceName); });

                using (Stream stream = assembly.GetManifestResourceStream(assemblyResToUse))
                {
                    if (isText)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            // Only HTML gets template substitution; other text resources come back
                            // after decoding and re-encoding alone.
                            if (assemblyResToUse.ToLower().EndsWith(".html"))
                            {
                                StringBuilder page = new StringBuilder(reader.ReadToEnd());

                                var reactivVersionString = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;

                                page.Replace("http://localhost/Reactiv/", HtmlServer.HtmlKeyboardUrl);
                                page.Replace("ReplaceRemoteKeyboardTitle", HtmlServer.Title);
                                page.Replace("TheReactivVersionString", reactivVersionString);

                                // activeTab is the index written into the page's tabs() call; it
                                // starts at 1 and moves right past each leading feature that is
                                // switched off.
                                var activeTab = 1;

                                // When text input is unavailable and no other feature is on, the
                                // page is told there are no tabs and returned at once, skipping
                                // the per-feature removals below.
                                if (!HtmlServer.EnableRemoteText || HtmlServer.ShadowSenseStatus != ShadowSenseEnum.Available)
                                {
                                    if (!HtmlServer.EnableFileTransfer && !HtmlServer.EnableWebBrowsing && !HtmlServer.EnableDownload)
                                    {
                                        page.Replace("initialTabSetup(true);", "initialTabSetup(false);");
                                        return Encoding.UTF8.GetBytes(page.ToString());
                                    }
                                }

                                // Text input counts as off when it is disabled or when the device
                                // status is anything but Available.
                                if (!HtmlServer.EnableRemoteText || HtmlServer.ShadowSenseStatus != ShadowSenseEnum.Available)
                                {
                                    page.Replace("setTextInput();", string.Empty);
                                    activeTab = 2;
                                }

                                if (!HtmlServer.EnableFileTransfer)
                                {
                                    page.Replace("setFileUpload();", string.Empty);
                                    // Each step advances only if the previous one did, so
                                    // activeTab lands on the first enabled tab; text off, file
                                    // transfer off and browsing on give 3. While text input is on
                                    // it stays 1.
                                    if (activeTab == 2) activeTab = 3;
                                }

                                if (!HtmlServer.EnableWebBrowsing)
                                {
                                    page.Replace("setWebSearchInput();", string.Empty);
                                    if (activeTab == 3) activeTab = 4;
                                }

                                if (!HtmlServer.EnableDownload)
                                {
                                    page.Replace("setDownloadFileList();", string.Empty);
                                    if (activeTab == 4) activeTab = 5;
                                }

                                // Replaces the template's literal default call; if the template
                                // text differs, the page keeps its own default tab.
                                page.Replace("$(\"#tabs\").tabs({ active: 1 });", $"$(\"#tabs\").tabs({{ active: {activeTab} }});");

                                return Encoding.UTF8.GetBytes(page.ToString());
                            }
                            else
                            {
                                return Encoding.UTF8.GetBytes(reader.ReadToEnd());
                            }
                        }
                    }
                    else
                    {
                        using (BinaryReader binaryReader = new BinaryReader(stream))
                        {
                            // Stream.Length is cast to int so the whole resource is read in one
                            // call.
                            return binaryReader.ReadBytes((int)stream.Length);
                        }
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // The no-match case is recognised by its exception message and turned into
                // FileNotFoundException; an ambiguous match and any other
                // InvalidOperationException are rethrown unchanged.
                if (ex.Message.Equals("Sequence contains no matching element"))
                {
                    throw new FileNotFoundException("[HtmlKeyboardServer.GetEmbeddedResource] Resource " + resourceName + " needs to be included as an Embedded Respurce");
                }
                else
                {
                    throw;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
