// Stand-in for CefSharp: the global Cef entry points, settings and cookie store. There is no Chromium process:
// Initialize records the settings and succeeds, the cookie store is an in-memory list.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("CefSharp.Wpf")]

namespace CefSharp
{
    public static class Cef
    {
        private static readonly CookieManager globalCookieManager = new CookieManager();

        public static bool IsInitialized { get; private set; }

        /// <summary>The settings given to the last successful Initialize.</summary>
        public static CefSettings Settings { get; private set; }

        /// <summary>Work meant for the browser's UI thread; with no browser process it runs on the thread pool.</summary>
        public static TaskFactory UIThreadTaskFactory { get; } = new TaskFactory(TaskScheduler.Default);

        public static bool Initialize(CefSettings settings)
        {
            if (IsInitialized)
            {
                return false;
            }

            Settings = settings ?? new CefSettings();
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            // This only clears the flag, so Initialize can succeed again afterwards; real CefSharp
            // allows one Initialize per process.
            IsInitialized = false;
        }

        public static ICookieManager GetGlobalCookieManager()
        {
            return globalCookieManager;
        }
    }

    public static class CefSharpSettings
    {
        public static bool SubprocessExitIfParentProcessClosed { get; set; }
    }

    /// <summary>Command-line switches for the browser; a switch may be added without a value.</summary>
    public class CommandLineArgDictionary : Dictionary<string, string>
    {
        public void Add(string key)
        {
            Add(key, string.Empty);
        }
    }

    public class CefSettings
    {
        public string CachePath { get; set; }
        public string UserAgent { get; set; }
        public CommandLineArgDictionary CefCommandLineArgs { get; } = new CommandLineArgDictionary();
    }

    internal sealed class CookieManager : ICookieManager
    {
        private readonly List<(string Url, Cookie Cookie)> cookies = new List<(string, Cookie)>();

        public bool SetCookie(string url, Cookie cookie)
        {
            if (cookie == null)
            {
                return false;
            }

            lock (cookies)
            {
                cookies.RemoveAll(c => c.Cookie.Name == cookie.Name && c.Cookie.Domain == cookie.Domain && c.Cookie.Path == cookie.Path);
                cookies.Add((url, cookie));
            }

            return true;
        }

        public bool VisitAllCookies(ICookieVisitor visitor)
        {
            if (visitor == null)
            {
                return false;
            }

            List<(string Url, Cookie Cookie)> snapshot;
            lock (cookies)
            {
                snapshot = cookies.ToList();
            }

            try
            {
                for (var i = 0; i < snapshot.Count; i++)
                {
                    var delete = false;
                    // The visitor is called synchronously on the caller's thread; real CefSharp
                    // visits cookies asynchronously on a CEF thread.
                    var goOn = visitor.Visit(snapshot[i].Cookie, i, snapshot.Count, ref delete);
                    if (delete)
                    {
                        lock (cookies)
                        {
                            cookies.Remove(snapshot[i]);
                        }
                    }

                    if (!goOn)
                    {
                        break;
                    }
                }
            }
            finally
            {
                visitor.Dispose();
            }

            return true;
        }

        public bool DeleteCookies(string url = null, string name = null)
        {
            lock (cookies)
            {
                cookies.RemoveAll(c => (string.IsNullOrEmpty(url) || string.Equals(c.Url, url, StringComparison.OrdinalIgnoreCase))
                                       && (string.IsNullOrEmpty(name) || c.Cookie.Name == name));
            }

            return true;
        }
    }
}
