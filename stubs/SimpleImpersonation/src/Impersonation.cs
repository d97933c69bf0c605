// Stand-in for the SimpleImpersonation library: signs a user on with LogonUser and runs code under that identity.
// Works on Windows only (advapi32); elsewhere LogonUser cannot be loaded and the call throws.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace SimpleImpersonation
{
    public enum LogonType
    {
        Interactive = 2,
        Network = 3,
        Batch = 4,
        Service = 5,
        Unlock = 7,
        NetworkCleartext = 8,
        NewCredentials = 9,
    }

    public class UserCredentials
    {
        /// <summary>Takes "user", "DOMAIN\user" or "user@domain".</summary>
        public UserCredentials(string username, string password)
        {
            if (string.IsNullOrEmpty(username)) throw new ArgumentException("Username is required.", nameof(username));
            var slash = username.IndexOf('\\');
            var at = username.IndexOf('@');
            if (slash >= 0)
            {
                Domain = username.Substring(0, slash);
                Username = username.Substring(slash + 1);
            }
            else if (at >= 0)
            {
                Username = username.Substring(0, at);
                Domain = username.Substring(at + 1);
            }
            else
            {
                Username = username;
            }
            Password = password;
        }

        public string Domain { get; }

        public string Username { get; }

        internal string Password { get; }
    }

    public static class Impersonation
    {
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

        public static void RunAsUser(UserCredentials credentials, LogonType logonType, Action action)
        {
            using (var token = Logon(credentials, logonType))
            {
                WindowsIdentity.RunImpersonated(token, action);
            }
        }

        public static T RunAsUser<T>(UserCredentials credentials, LogonType logonType, Func<T> function)
        {
            using (var token = Logon(credentials, logonType))
            {
                return WindowsIdentity.RunImpersonated(token, function);
            }
        }

        private static SafeAccessTokenHandle Logon(UserCredentials credentials, LogonType logonType)
        {
            if (credentials == null) throw new ArgumentNullException(nameof(credentials));
            var provider = logonType == LogonType.NewCredentials ? LOGON32_PROVIDER_WINNT50 : LOGON32_PROVIDER_DEFAULT;
            if (!LogonUser(credentials.Username, credentials.Domain ?? ".", credentials.Password, (int)logonType, provider, out var token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return token;
        }
    }
}
