using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Splat;

namespace Fennedor.Reactiv.Helpers
{
    public static partial class WebHelper
    {
        /// <summary>
        /// What the user typed in an address bar as a URL: an absolute http(s) address as it is,
        /// a host-like text ("example.com/x") with http:// in front; anything else becomes a search
        /// through <paramref name="searchFormat"/> ("%s" stands for the query) and is not a valid URL.
        /// </summary>
        public static (string Url, bool IsValidUrl) ResolveValidPartialURL(string text, string searchFormat)
        {
            text = (text ?? string.Empty).Trim();
            if (Uri.TryCreate(text, UriKind.Absolute, out var abs) && (abs.Scheme == Uri.UriSchemeHttp || abs.Scheme == Uri.UriSchemeHttps))
            {
                return (abs.AbsoluteUri, true);
            }
            if (text.Length > 0 && !text.Contains(' ') && text.Contains('.') && Uri.TryCreate("http://" + text, UriKind.Absolute, out var host) && host.Host.Contains('.'))
            {
                return (host.AbsoluteUri, true);
            }
            var query = Uri.EscapeDataString(text);
            return (string.IsNullOrEmpty(searchFormat) ? null : searchFormat.Replace("%s", query), false);
        }

        /// <summary>
        /// Saves the address as an internet shortcut (.url) named after <paramref name="name"/> in
        /// the library's current folder (AppInfo.CurrentFolder); returns its path, or null when no
        /// folder is open.
        /// </summary>
        public static Task<string> AddWebViewToMediaLibrary(string url, string name)
        {
            return AddWebView(AppInfo.Instance.CurrentFolder?.AbsolutePath, url, name);
        }

        /// <summary>
        /// As <see cref="AddWebViewToMediaLibrary"/>, into the workspace's default library folder
        /// (the folder flagged DefaultFolder, else the first one).
        /// </summary>
        public static Task<string> AddWebViewToDefaultFolder(string url, string name)
        {
            var folders = Locator.Current.GetService<Fennedor.Reactiv.ViewModels.LibraryViewModel>()?.Folders;
            var folder = folders?.FirstOrDefault(f => f.DefaultFolder) ?? folders?.FirstOrDefault();
            return AddWebView(folder?.AbsolutePath, url, name);
        }

        private static async Task<string> AddWebView(string folder, string url, string name)
        {
            if (string.IsNullOrEmpty(folder) || string.IsNullOrWhiteSpace(url))
            {
                return null;
            }
            var invalid = Path.GetInvalidFileNameChars();
            var fileName = new string((string.IsNullOrWhiteSpace(name) ? url : name).Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            var path = await Fennedor.Helpers.IO.Util.CreateUniquePathAsync(Path.Combine(folder, fileName + ".url"));
            await Task.Run(() => File.WriteAllText(path, "[InternetShortcut]\r\nURL=" + url + "\r\n"));
            return path;
        }
    }
}
