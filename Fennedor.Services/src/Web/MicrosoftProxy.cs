/*
 * Signs a board account in to Microsoft 365 with MSAL and wraps the token in a MicrosoftUserProxy
 * for Graph calls. Board is one shared instance whose constructor picks the public cloud or a
 * configured authority, builds one public client application and hands its user token cache to
 * MicrosoftTokenHelper. GetBoardAccount calls AcquireToken, which tries a silent token for a
 * cached account matching the email and otherwise prompts interactively; it then loads the profile
 * and maps the outcome to a MicrosoftSignInResult. ForgetAccount removes accounts from that same
 * cache.
 */
using Microsoft.Identity.Client;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Fennedor.Services.Tools;
using Fennedor.Services.Tools.Web_Proxy;
using Fennedor.Services.Web.Enums;
using Fennedor.Services.Web.Helpers.MsGraphApi;

namespace Fennedor.Services.Web
{
    public class MicrosoftProxy
    {
        /// <summary>
        /// Outcome passed from AcquireToken to GetBoardAccount. Error is empty on success and Email
        /// is set only on success: the lowercased input on the silent path, the account username on
        /// the interactive path.
        /// </summary>
        private class AuthResult
        {
            public AuthenticationResult Account { get; set; }
            public WebRequestResult Result { get; set; }
            public string Error { get; set; }
            public string Email { get; set; }
        }

        /// <summary>
        /// Win32 imports for the system-browser path, which restores a minimised browser window and
        /// brings it to the front.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);

        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_SHOWWINDOW = 0x0040;
        /// <summary>
        /// Standard ShowWindow command values: 9 restores a minimised window to its normal size, 5
        /// shows it as it is.
        /// </summary>
        private const int SW_RESTORE = 9;
        private const int SW_SHOW = 5;

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Holds the single MSAL public client application used for board sign-in; the private
        /// constructor means Instance is the only object, built when the type is initialised.
        /// </summary>
        public class Board
        {
            private readonly MicrosoftTokenHelper tokenHelper;
            private readonly IPublicClientApplication app;

            public static Board Instance { get; } = new Board();

            /// <summary>
            /// Full path of the token cache file inside MicrosoftTokenHelper.MsGraphDataDir; the
            /// file name is fixed, so every Board run reads and writes the same file.
            /// </summary>
            public string MsCachePath { get; }

            private readonly string AppID = "<your-client-id>";
            private readonly string Tenant = "common"; // works for personal + work/school accounts
            /// <summary>
            /// Delegated permissions requested on both the silent and the interactive path; a
            /// change here changes the consent prompt and which cached tokens satisfy a silent
            /// request.
            /// </summary>
            private readonly string[] scopes = { "Calendars.Read", "email", "profile", "User.Read" };

            private Board()
            {
                MsCachePath = System.IO.Path.Combine(MicrosoftTokenHelper.MsGraphDataDir, "BoardO365.msalcache.bin3");
                tokenHelper = new MicrosoftTokenHelper(MsCachePath);

                // "O365Authority" under the services key points sign-in at another authority;
                // none set: the public cloud.
                var authority = Tools.Settings.MachineSettings.GetString(Tools.Settings.MachineSettings.ServicesPath, "O365Authority", null);
                // Public cloud: the "common" tenant on the public instance. Configured authority:
                // the URL is used as given, authority validation is off (the false argument), and
                // instance discovery is disabled so MSAL looks up no public-cloud metadata for it.
                var builder = PublicClientApplicationBuilder.Create(AppID);
                builder = authority == null
                    ? builder.WithAuthority(AzureCloudInstance.AzurePublic, Tenant)
                    : builder.WithAuthority(authority, false).WithInstanceDiscovery(false);
                // MSAL's system-browser flow receives the reply on a localhost listener, which
                // needs this loopback redirect URI.
                app = builder.WithRedirectUri("http://localhost")
                                .Build();
                // Done in the constructor, before any public method can reach the application, so
                // account lookups and token calls all go through the helper's cache file.
                tokenHelper.EnableSerialization(app.UserTokenCache);
            }

            /// <summary>
            /// Returns a status and, only on Succeeded, a proxy whose User is loaded from Graph
            /// /me. Succeeded carries the email and display name. Cancelled covers every MSAL
            /// client error, timeouts included. Failed covers other MSAL errors and any exception
            /// while building the proxy or reading the profile. The proxy is null in every case
            /// except success.
            /// </summary>
            public async Task<(MicrosoftSignInResult, MicrosoftUserProxy)> GetBoardAccount(string boardEmail, IntPtr windowHandle, bool useSystemBrowser = false)
            {
                var tokenResult = await AcquireToken(boardEmail, windowHandle, useSystemBrowser);
                if (tokenResult.Result == WebRequestResult.Succeeded)
                {
                    try
                    {
                        MicrosoftUserProxy boardProxy = new MicrosoftUserProxy(tokenResult.Account);
                        // A token is not enough: if the profile read throws, the result is Failed
                        // with that exception's message and the token is not returned.
                        boardProxy.User = await boardProxy.Api.Me.Request().GetAsync();

                        return (
                            new MicrosoftSignInResult()
                            {
                                Result = WebRequestResult.Succeeded,
                                Email = tokenResult.Email,
                                Username = boardProxy.User?.DisplayName,
                                ErrorMessage = tokenResult.Error
                            }, boardProxy);
                    }
                    catch (Exception ex)
                    {
                        return (
                            new MicrosoftSignInResult()
                            {
                                Result = WebRequestResult.Failed,
                                ErrorMessage = ex.Message,
                            }, null);
                    }
                }
                else if (tokenResult.Result == WebRequestResult.Cancelled)
                {
                    return (
                            new MicrosoftSignInResult()
                            {
                                Result = WebRequestResult.Cancelled,
                                ErrorMessage = tokenResult.Error,
                            }, null);
                }
                else
                {
                    return (
                        new MicrosoftSignInResult()
                        {
                            Result = WebRequestResult.Failed,
                            ErrorMessage = tokenResult.Error
                        }, null
                    );
                }
            }

            /// <summary>
            /// A null list removes every cached account. Otherwise each non-blank email removes the
            /// first cached account whose username matches it after lowercasing both sides. Emails
            /// with no match are ignored, and an empty list removes nothing.
            /// </summary>
            public void ForgetAccount(List<string> emailList)
            {
                // The work runs on a thread-pool task and the caller blocks until it ends. All
                // removals are done on return, and an MSAL exception reaches the caller as thrown,
                // not wrapped.
                Task.Run(async () =>
                {
                var accounts = await app.GetAccountsAsync();
                if (emailList == null)
                {
                    foreach (var account in accounts)
                    {
                        await app.RemoveAsync(account);
                    }
                }
                else
                {
                    foreach (var email in emailList)
                    {
                        if (string.IsNullOrWhiteSpace(email))
                            continue;
                        var lowerEmail = email.ToLower();
                        foreach (var account in accounts)
                        {
                            // The ?. keeps an account without a username from throwing, since null
                            // never equals a lowered email.
                            if (account.Username?.ToLower() == lowerEmail)
                            {
                                await app.RemoveAsync(account);
                                break;
                            }
                        }
                    }
                }
                }).GetAwaiter().GetResult();
            }

            /// <summary>
            /// Silent attempt first when an email is given, then an interactive prompt. Every MSAL
            /// outcome becomes an AuthResult: client errors map to Cancelled and other MSAL errors
            /// to Failed.
            /// </summary>
            private async Task<AuthResult> AcquireToken(string boardEmail, IntPtr windowHandle, bool useSystemBrowser)
            {
                // First try silent authentication if we have an email
                try
                {
                    // A blank email goes straight to the interactive prompt. Any exception here
                    // moves on to the interactive prompt too: a silent call that needs user
                    // interaction, or a cached account whose Username is null.
                    if (!string.IsNullOrWhiteSpace(boardEmail))
                    {
                        var accounts = await app.GetAccountsAsync();
                        boardEmail = boardEmail.ToLower();
                        foreach (var account in accounts)
                        {
                            if (account.Username.ToLower() == boardEmail)
                            {
                                var silentResult = await app.AcquireTokenSilent(scopes, account).ExecuteAsync();
                                // The email reported is the lowercased input, not the casing
                                // stored on the account.
                                return new AuthResult { Account = silentResult, Result = WebRequestResult.Succeeded, Email = boardEmail, Error = string.Empty };
                            }
                        }
                    }
                }
                catch
                {
                    // Silent authentication failed, continue to interactive
                }

                // Fall back to interactive authentication with timeout
                try
                {
                    // ForceLogin makes the user enter credentials even if a browser session
                    // exists, so the prompt never just reuses a signed-in session.
                    var interactiveBuilder = app.AcquireTokenInteractive(scopes)
                                                  .WithPrompt(Prompt.ForceLogin);

                    // Either the default browser opened by the launcher below, or MSAL's embedded
                    // view parented to windowHandle.
                    if (useSystemBrowser)
                    {
                        // Written by the local focus function and read nowhere else.
                        var browserWindowHandle = IntPtr.Zero;

                        var systemWebViewOptions = new SystemWebViewOptions
                        {
                            OpenBrowserAsync = async (url) =>
                            {
                                // Replaces MSAL's own browser launch: the sign-in URL is opened
                                // through the shell, so the default browser handles it. Every
                                // failure is swallowed and the lambda completes normally. If no
                                // browser opened, sign-in ends only at the timeout.
                                try
                                {
                                    var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                    {
                                        FileName = url.ToString(),
                                        UseShellExecute = true
                                    });

                                    // With shell execute, Process.Start returns null when no new
                                    // process was started (for example when a running browser
                                    // takes the URL), and then no focusing is tried.
                                    if (process != null)
                                    {
                                        // Give the browser time to open
                                        await Task.Delay(500);

                                        // Find and focus the browser window
                                        void FocusBrowserWindow()
                                        {
                                            // Only five browser process names are searched, in
                                            // this order. The first process found with a main
                                            // window is the one restored and raised; any other
                                            // browser gets no focus.
                                            var browserProcesses = System.Diagnostics.Process.GetProcessesByName("chrome")
                                                .Concat(System.Diagnostics.Process.GetProcessesByName("msedge"))
                                                .Concat(System.Diagnostics.Process.GetProcessesByName("firefox"))
                                                .Concat(System.Diagnostics.Process.GetProcessesByName("brave"))
                                                .Concat(System.Diagnostics.Process.GetProcessesByName("opera"));

                                            foreach (var browserProcess in browserProcesses)
                                            {
                                                // Reading MainWindowHandle can throw for a process
                                                // that has exited or cannot be accessed, so a
                                                // failing process is just skipped.
                                                try
                                                {
                                                    if (browserProcess.MainWindowHandle != IntPtr.Zero)
                                                    {
                                                        browserWindowHandle = browserProcess.MainWindowHandle;

                                                        // Restore if minimized
                                                        if (IsIconic(browserWindowHandle))
                                                        {
                                                            ShowWindow(browserWindowHandle, SW_RESTORE);
                                                        }

                                                        // Force to foreground
                                                        SetForegroundWindow(browserWindowHandle);

                                                        // Stops after the first window handled, so at most
                                                        // one browser window is raised.
                                                        break;
                                                    }
                                                }
                                                catch
                                                {
                                                    // Ignore errors accessing process properties
                                                }
                                            }
                                        }

                                        // Called once, right after the 500 ms delay; a browser
                                        // without a main window by then is left as it is.
                                        FocusBrowserWindow();
                                    }
                                }
                                catch
                                {
                                    // Browser launch or focus failed
                                }
                            },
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

                        // Use 2-minute timeout for system browser authentication
                        using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
                        {
                            try
                            {
                                // WithUseEmbeddedWebView(false) forces the system browser, so the
                                // launcher and the two pages above are used; MSAL fills {0} in the
                                // error page with the error text.
                                var result = await interactiveBuilder.WithUseEmbeddedWebView(false)
                                                                      .WithSystemWebViewOptions(systemWebViewOptions)
                                                                      .ExecuteAsync(cts.Token);
                                // The email is the account username as MSAL returns it, so its
                                // casing can differ from the silent path's lowercased value.
                                return new AuthResult { Account = result, Result = WebRequestResult.Succeeded, Email = result.Account.Username, Error = string.Empty };
                            }
                            catch (OperationCanceledException)
                            {
                                // A timeout becomes an MsalClientException with code
                                // authentication_timeout, which the outer handler reports as
                                // Cancelled, not Failed.
                                LogHost.Default.Error("Authentication timed out after 2 minutes (system browser)", nameof(AcquireToken));
                                throw new MsalClientException("authentication_timeout", "Authentication timed out. Please try again.");
                            }
                        }
                    }
                    else
                    {
                        // Use 5-minute timeout for embedded WebView authentication
                        using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                        {
                            try
                            {
                                // windowHandle is used only here, as the parent of the embedded
                                // sign-in window.
                                var result = await interactiveBuilder.WithParentActivityOrWindow(windowHandle)
                                                                      .ExecuteAsync(cts.Token);
                                return new AuthResult { Account = result, Result = WebRequestResult.Succeeded, Email = result.Account.Username, Error = string.Empty };
                            }
                            catch (OperationCanceledException)
                            {
                                // Same conversion as the browser path, reached after five minutes,
                                // without the extra error log entry.
                                throw new MsalClientException("authentication_timeout", "Authentication timed out. Please try again.");
                            }
                        }
                    }
                }
                catch (MsalClientException clientEx)
                {
                    // Every MsalClientException is logged with its code and mapped to Cancelled:
                    // the converted timeouts, MSAL's own cancel code and any other client error.
                    // Result alone does not separate a timeout from a cancel; only the message
                    // differs.
                    LogHost.Default.Error(clientEx, $"MsalClientException in SignIn: {clientEx.ErrorCode} - {clientEx.Message}", nameof(AcquireToken));

                    // Only these two codes get an extra info entry; other client errors are logged
                    // once, above.
                    if (clientEx.ErrorCode == "authentication_timeout")
                    {
                        LogHost.Default.Info("User did not complete authentication within 2 minutes", nameof(AcquireToken));
                    }
                    else if (clientEx.ErrorCode == "authentication_canceled")
                    {
                        LogHost.Default.Info("User cancelled authentication (closed browser)", nameof(AcquireToken));
                    }

                    // Email stays null on every result that is not a success.
                    return new AuthResult { Account = null, Result = WebRequestResult.Cancelled, Error = clientEx.Message };
                }
                catch (MsalException msalEx)
                {
                    // MsalClientException derives from MsalException, so it must be caught first;
                    // this clause sees only other MSAL errors and logs nothing. Exceptions outside
                    // MSAL are not caught and reach the caller.
                    return new AuthResult { Account = null, Result = WebRequestResult.Failed, Error = msalEx.Message };
                }
            }
        }
    }
}
