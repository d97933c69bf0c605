/*
 * Signs a user in to Microsoft Graph through MSAL and wraps the token in a Graph client. GetUser
 * or GetUserWithScopes calls AcquireToken. AcquireToken tries a silent token for a cached account
 * id first, and otherwise runs an interactive sign-in in the system browser or in an embedded
 * view. The token then feeds a GraphServiceClient, the profile is read from /me, and the outcome
 * becomes a UserResult. One static public client application and its file-backed token cache are
 * shared by every instance; the static constructor hooks up the cache before any call.
 */
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Splat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Fennedor.Services.Tools.ProxyClasses;
using Fennedor.Services.Web.Enums;
using Fennedor.Services.Web.Helpers;
using Fennedor.Services.Web.Models;

namespace Fennedor.Services.Tools
{
    /// <summary>
    /// Instances can only be built through GetUser or GetUserWithScopes, because the constructor is
    /// private; each one holds one AuthenticationResult and a Graph client bound to that token.
    /// </summary>
    public class MicrosoftProxyUser : BaseWebUser, IDisposable
    {
        private static readonly string AppID = "YOUR_CLIENT_ID";
        /// <summary>
        /// The "common" authority accepts work or school accounts from any tenant as well as
        /// personal Microsoft accounts.
        /// </summary>
        private static readonly string Tenant = "common";
        /// <summary>
        /// These are the scopes GetUser requests, and GetUserWithScopes lets a caller pass another
        /// list. The list is mutable, so editing it changes every later default sign-in.
        /// </summary>
        public static List<string> DefaultScopes { get; } = new List<string>()
        {
            "User.ReadWrite",
            "profile",
            "Files.ReadWrite",
            "Calendars.Read",
            "Sites.ReadWrite.All",
        };
        /// <summary>
        /// This must stay declared above tokenHelper, because static initializers run in text order
        /// and tokenHelper reads this path; if the order were swapped, the helper would get null.
        /// </summary>
        public static string MsCachePath { get; } = Path.Combine(MicrosoftTokenHelper.MsGraphDataDir, "UsersO365.msalcache.bin3");
        private static readonly MicrosoftTokenHelper tokenHelper = new MicrosoftTokenHelper(MsCachePath);
        /// <summary>
        /// One application object is shared across all instances, so every account signed in by
        /// this process lands in the same token cache. The third WithAuthority argument turns on
        /// authority validation, and localhost is the loopback redirect the system-browser flow
        /// uses.
        /// </summary>
        private static readonly IPublicClientApplication app = PublicClientApplicationBuilder.Create(AppID)
                                                        .WithAuthority(AzureCloudInstance.AzurePublic, Tenant, true)
                                                        .WithRedirectUri("http://localhost")
                                                        .Build();
        /// <summary>
        /// Kept so that GetAccountId can report the account; the access token it carries is fixed
        /// when the object is constructed.
        /// </summary>
        private readonly AuthenticationResult authResult;
        /// <summary>
        /// Runs once, after the static field initializers and before the type is first used. It
        /// attaches the encrypted cache file to MSAL's token cache, so the silent path in
        /// AcquireToken can find accounts from earlier runs.
        /// </summary>
        static MicrosoftProxyUser()
        {
            tokenHelper.EnableSerialization(app.UserTokenCache);
        }
        private MicrosoftProxyUser(AuthenticationResult authResult)
        {
            this.authResult = authResult;

            // Every Graph request made through Api gets its Authorization header from this
            // callback. It always uses the token captured at construction; this class never
            // replaces it.
            Api = new GraphServiceClient(
                new DelegateAuthenticationProvider((requestMessage) =>
                {
                    requestMessage.Headers.Authorization = new AuthenticationHeaderValue("bearer", authResult.AccessToken);
                    // Task.FromResult(0) hands back an already-completed Task, because the
                    // callback does no asynchronous work.
                    return Task.FromResult(0);
                }));

            // Both nested helpers keep a back-reference to this instance so they can reach Api.
            Calendar = new CalendarClass(this);
            Drives = new DrivesClass(this);
        }

        /// <summary>
        /// Returns null when the result, the account or the id is missing. Otherwise this MSAL home
        /// account identifier is the kind of value GetUser accepts as id, which AcquireToken looks
        /// up with GetAccountAsync for a silent sign-in.
        /// </summary>
        public string GetAccountId()
        {
            return this.authResult?.Account?.HomeAccountId?.Identifier;
        }

        // Win32 API imports
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, 
            int X, int Y, int cx, int cy, uint uFlags);
        
        /// <summary>
        /// These are Win32's special insert-after handles for SetWindowPos: -1 means top-most and
        /// -2 means not top-most.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        /// <summary>
        /// SetWindowPos flags that keep the window's position and size and show it.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_SHOWWINDOW = 0x0040;
        /// <summary>
        /// ShowWindow commands; SW_RESTORE brings a minimized browser window back before it is
        /// focused.
        /// </summary>
        private const int SW_RESTORE = 9;
        private const int SW_SHOW = 5;
        
        /// <summary>
        /// Hides BaseWebUser.GetUser with a version that requests DefaultScopes. windowHandle
        /// parents the embedded sign-in view, and a non-null id triggers a silent sign-in attempt
        /// first.
        /// </summary>
        public static new async Task<UserResult> GetUser(IntPtr windowHandle, string id = null, bool useSystemBrowser = false)
        {
            return await GetUserWithScopes(windowHandle, DefaultScopes, id, useSystemBrowser);
        }

        /// <summary>
        /// This method never throws; every failure becomes a UserResult with a null User. Any
        /// MsalClientException maps to Cancelled, including the authentication_timeout one that
        /// AcquireToken raises itself. Other MSAL errors and any other exception, such as a failing
        /// /me request, map to Failed.
        /// </summary>
        public static async Task<UserResult> GetUserWithScopes(IntPtr windowHandle, List<string> scopes, string id = null, bool useSystemBrowser = false)
        {
            try
            {
                AuthenticationResult authResult = await AcquireToken(windowHandle, scopes, id, useSystemBrowser);
                LogHost.Default.Info("One Drive GetUser(...) Called ->", "GetUser(), AcquireToken()");
                LogHost.Default.Info($"One Drive Access Token authResult.ExpiresOn (UTC) -> {authResult.ExpiresOn}", "GetUserWithScopes");
                LogHost.Default.Info($"DateTimeOffset.UtcNow (UTC) -> {DateTimeOffset.UtcNow}\n", "GetUserWithScopes");

                // The instance must exist before the profile read, because the /me request goes
                // through its Graph client.
                MicrosoftProxyUser user = new MicrosoftProxyUser(authResult);

                User me = await user.Api.Me.Request().GetAsync();
                user.UserInfo = new UserInfoClass()
                {
                    DisplayName = me.DisplayName,
                    EmailAddress = me.Mail,
                };

                // When Mail comes back null or empty, the user principal name fills EmailAddress
                // instead.
                if (string.IsNullOrEmpty(user.UserInfo.EmailAddress))
                {
                    user.UserInfo.EmailAddress = me.UserPrincipalName;
                }


                return new UserResult
                {
                    User = user,
                    Result = WebRequestResult.Succeeded
                };
            }
            catch (MsalClientException cex)
            {
                // This catch must stay above the MsalException one, because MsalClientException
                // derives from MsalException. Every client error code yields Cancelled, not only
                // the two that are logged separately below.
                LogHost.Default.Error(cex, "MsalClientException in GetUser: " + cex.ErrorCode + " - " + cex.Message, "GetUserWithScopes");
                
                // Handle specific timeout/cancellation errors
                if (cex.ErrorCode == "authentication_timeout")
                {
                    LogHost.Default.Info("User did not complete authentication within 2 minutes", "GetUserWithScopes");
                }
                else if (cex.ErrorCode == "authentication_canceled")
                {
                    LogHost.Default.Info("User cancelled authentication (closed browser)", "GetUserWithScopes");
                }
                
                return new UserResult
                {
                    User = null,
                    Result = WebRequestResult.Cancelled
                };
            }
            catch (MsalException mex)
            {
                LogHost.Default.Error(mex, "MsalException in GetUser", "GetUserWithScopes");
                return new UserResult
                {
                    User = null,
                    Result = WebRequestResult.Failed
                };
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, "Exception in GetUser", "GetUserWithScopes");
                return new UserResult
                {
                    User = null,
                    Result = WebRequestResult.Failed
                };
            }
        }
        /// <summary>
        /// The Graph client authenticated with this instance's token, used by the profile read,
        /// GetPicture and DrivesClass.
        /// </summary>
        public GraphServiceClient Api { get; }
        /// <summary>
        /// Reads the user's photo into a byte array sized from the stream length. Any exception
        /// gives null instead of propagating, so null means no picture could be read.
        /// </summary>
        public override async Task<byte[]> GetPicture()
        {
            try
            {
                using (Stream stream = await Api.Me.Photo.Content.Request().GetAsync())
                {
                    byte[] filecontent = new byte[stream.Length];
                    stream.Read(filecontent, 0, (int)stream.Length);
                    return filecontent;
                }
            }
            catch
            {
                return null;
            }

        }
        /// <summary>
        /// Holds only a back-reference to its proxy and exposes no public members.
        /// </summary>
        public class CalendarClass
        {
            private MicrosoftProxyUser Proxy { get; }
            internal CalendarClass(MicrosoftProxyUser proxy)
            {
                this.Proxy = proxy;
            }
        }
        public CalendarClass Calendar { get; }

        /// <summary>
        /// Runs drive queries through the proxy's Graph client.
        /// </summary>
        public class DrivesClass
        {
            private MicrosoftProxyUser Proxy { get; }
            internal DrivesClass(MicrosoftProxyUser proxy)
            {
                this.Proxy = proxy;
            }

            /// <summary>
            /// Follows NextPageRequest until it is null, so every page of /me/drives is merged into
            /// one list. Any exception discards the pages already read and returns an empty list,
            /// so an empty result can mean either no drives or a failure.
            /// </summary>
            public async Task<List<Drive>> MyDrives()
            {
                try
                {
                    IUserDrivesCollectionPage driveResult = await Proxy.Api.Me.Drives.Request().GetAsync();
                    List<Drive> drives = new List<Drive>(driveResult);

                    while (driveResult.NextPageRequest != null)
                    {
                        driveResult = await driveResult.NextPageRequest.GetAsync();
                        drives.AddRange(driveResult);
                    }
                    return drives;
                }
                catch
                {
                    return new List<Drive>();
                }
            }

            /// <summary>
            /// Uses the same paging as MyDrives, but over the top-level /drives collection. For
            /// example, pages of 3 and 2 drives give 5 entries, while an exception on the second
            /// page returns 0.
            /// </summary>
            public async Task<List<Drive>> SharedDrives()
            {
                try
                {
                    IGraphServiceDrivesCollectionPage driveResult = await Proxy.Api.Drives.Request().GetAsync();
                    List<Drive> newDrives = new List<Drive>(driveResult);

                    while (driveResult.NextPageRequest != null)
                    {
                        driveResult = await driveResult.NextPageRequest.GetAsync();
                        newDrives.AddRange(driveResult);
                    }
                    return newDrives;
                }
                catch
                {
                    return new List<Drive>();
                }
            }
        }
        /// <summary>
        /// Unlike Calendar, this property has a public setter; the constructor gives it its first
        /// value.
        /// </summary>
        public DrivesClass Drives { get; set; }

        /// <summary>
        /// When id is given, a silent token for that cached account is tried first, and any
        /// exception there is only logged before falling through to interactive sign-in. Both
        /// interactive paths run under a timeout. Their cancellation is rethrown as
        /// MsalClientException with code authentication_timeout, so GetUserWithScopes reports
        /// Cancelled rather than Failed.
        /// </summary>
        private static async Task<AuthenticationResult> AcquireToken(IntPtr windowHandle, List<string> scopes, string id, bool useSystemBrowser)
        {
            AuthenticationResult authResult = null;

            if (id != null)
            {
                try
                {
                    IAccount account = await app.GetAccountAsync(id);
                    authResult = await app.AcquireTokenSilent(scopes, account).ExecuteAsync();
                    return authResult;
                }
                catch (Exception ex)
                {
                    LogHost.Default.Error(ex, "AcquireToken()");
                }
            }

            // ForceLogin makes the sign-in page ask for credentials again instead of reusing an
            // existing browser session.
            AcquireTokenInteractiveParameterBuilder builder = app.AcquireTokenInteractive(scopes)
                                                                 .WithPrompt(Prompt.ForceLogin);
                                                                 
            // Configure system browser or embedded web view
            if (useSystemBrowser)
            {
                // browserWindowHandle below is captured by the OpenBrowserAsync closure, which
                // MSAL invokes with the sign-in URL.
                LogHost.Default.Info("Using system browser for O365 authentication", "AcquireToken");
                
                // Track browser window handle for focusing
                var browserWindowHandle = IntPtr.Zero;
                
                // Configure MSAL to use system browser with the new API
                var systemWebViewOptions = new SystemWebViewOptions
                {
                    OpenBrowserAsync = async (url) =>
                    {
                        try
                        {
                            LogHost.Default.Info($"Opening system browser for authentication: {url}", "AcquireToken");
                            
                            // Start the authentication browser
                            var result = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = url.ToString(),
                                UseShellExecute = true
                            });
                            
                            // With UseShellExecute the URL opens in the default browser.
                            // Process.Start returns null when no new process is started, for
                            // example when a running browser takes the URL, and then no window is
                            // focused.
                            if (result != null)
                            {
                                // Give the browser a moment to open
                                await Task.Delay(500);
                                
                                // Find the browser process by checking common browser process names
                                var browserNames = new[] { "chrome", "msedge", "firefox", "brave", "opera" };
                                
                                // Get all processes and check for matching names
                                foreach (var browserName in browserNames)
                                {
                                    // Names are checked in fixed order, and the first process with
                                    // a main window is focused, which need not be the window the
                                    // URL opened in. For example, with both Chrome and Edge
                                    // running, Chrome's window wins.
                                    var processes = System.Diagnostics.Process.GetProcessesByName(browserName);
                                    foreach (var process in processes)
                                    {
                                        try
                                        {
                                            // A process with no main window reports a zero handle
                                            // and is skipped.
                                            if (process.MainWindowHandle != IntPtr.Zero)
                                            {
                                                browserWindowHandle = process.MainWindowHandle;
                                                
                                                // Bring window to foreground
                                                if (IsIconic(browserWindowHandle))
                                                {
                                                    // A minimized window is restored first, since
                                                    // bringing it to the foreground alone would leave it
                                                    // minimized.
                                                    ShowWindow(browserWindowHandle, SW_RESTORE);
                                                }
                                                
                                                SetForegroundWindow(browserWindowHandle);
                                                LogHost.Default.Info($"Brought browser window to foreground: {process.ProcessName}", "AcquireToken");
                                                // Stops scanning once one window has been brought
                                                // forward.
                                                return;
                                            }
                                        }
                                        catch
                                        {
                                            // Process might have closed
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures to launch or focus are only logged; MSAL keeps waiting for
                            // the redirect until the token source cancels.
                            LogHost.Default.Error(ex, "Failed to open or focus browser window", "AcquireToken");
                        }
                    },
                    // Success page shown after successful authentication
                    HtmlMessageSuccess = @"
                        <html>
                          <head>
                            <title>Authentication Successful</title>
                            <meta charset='UTF-8'>
                          </head>
                          <body style='font-family: Arial, sans-serif; text-align: center; padding: 50px;'>
                            <h1 style='color: green;'>&#x2713; Authentication Successful</h1>
                            <p style='font-size: 18px;'>You have successfully signed in to Office 365.</p>
                            <p style='font-size: 16px; color: #666;'>You can now close this tab and return to Reactiv SUITE.</p>
                          </body>
                        </html>",
                    // Error page shown if authentication fails
                    HtmlMessageError = @"
                        <html>
                          <head>
                            <title>Authentication Failed</title>
                            <meta charset='UTF-8'>
                          </head>
                          <body style='font-family: Arial, sans-serif; text-align: center; padding: 50px;'>
                            <h1 style='color: red;'>&#x2717; Authentication Failed</h1>
                            <p style='font-size: 18px;'>There was a problem signing in to Office 365.</p>
                            <p style='font-size: 16px; color: #666;'>Please close this tab and try again in Reactiv SUITE.</p>
                            <p style='font-size: 14px; color: #999;'>Error: {0}</p>
                          </body>
                        </html>"
                };
                
                // Set 2 minute timeout for system browser authentication
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2)))
                {
                    // The token source cancels after two minutes. MSAL surfaces that as
                    // OperationCanceledException, which becomes the authentication_timeout client
                    // exception.
                    try
                    {
                        // Turning off the embedded view is what sends the interactive flow to the
                        // system browser and makes MSAL use systemWebViewOptions.
                        authResult = await builder
                            .WithUseEmbeddedWebView(false)  // CRITICAL: Disable embedded WebView
                            .WithSystemWebViewOptions(systemWebViewOptions)
                            .ExecuteAsync(cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        LogHost.Default.Error("Authentication timed out after 2 minutes (system browser)", "AcquireToken");
                        throw new MsalClientException("authentication_timeout", "Authentication timed out. Please try again.");
                    }
                }
                
                return authResult;
            }
            else
            {
                LogHost.Default.Info("Using embedded WebView for O365 authentication", "AcquireToken");
                
                // Set 5 minute timeout for embedded browser authentication
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(5)))
                {
                    try
                    {
                        // The embedded view is parented to the caller's window handle and gets
                        // five minutes before the same timeout exception is raised.
                        authResult = await builder
                            .WithParentActivityOrWindow(windowHandle)
                            .ExecuteAsync(cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        LogHost.Default.Error("Authentication timed out after 5 minutes (embedded browser)", "AcquireToken");
                        throw new MsalClientException("authentication_timeout", "Authentication timed out. Please try again.");
                    }
                }
                
                return authResult;
            }
        }

        public void Dispose()
        {
        }
    }
}
