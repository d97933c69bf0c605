using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.Principal;

namespace Fennedor.Services.Tools.Internal.Common
{
    /// <summary>
    /// Signs a user out by finding that user's Terminal Services session on the local machine.
    /// </summary>
    internal class WindowsPowerOptionsTools
    {
        /// <summary>
        /// Member order must match the native WTS_CONNECTSTATE_CLASS values, because the enum is
        /// marshalled as an int.
        /// </summary>
        private enum ConnectionState : int
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// Member order must match the native WTS_INFO_CLASS values; only WTSUserName is used here.
        /// </summary>
        private enum Info : int
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo
        }

        /// <summary>
        /// Layout must match the native ANSI session-info struct, because GetSessionIDs steps
        /// through the array by Marshal.SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SessionInfo
        {
            public int SessionID;
            [MarshalAs(UnmanagedType.LPStr)] public string pWinStationName;
            public ConnectionState State;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSLogoffSession(IntPtr hServer, int SessionId, bool bWait);

        [DllImport("Wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(System.IntPtr hServer, int sessionId, Info wtsInfoClass, out System.IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr WTSOpenServer(
            [MarshalAs(UnmanagedType.LPStr)] string pServerName);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSCloseServer(IntPtr hServer);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern int WTSEnumerateSessions(
                IntPtr hServer,
                [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
                [MarshalAs(UnmanagedType.U4)] Int32 Version,
                ref IntPtr ppSessionInfo,
                [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Returns the IDs of every session on the server. If enumeration fails (retVal 0), the
        /// list is empty and nothing is freed.
        /// </summary>
        private static List<int> GetSessionIDs(IntPtr server)
        {
            List<int> completeList = new List<int>();

            IntPtr sessions = IntPtr.Zero;
            int sessionCount = 0;
            int retVal = WTSEnumerateSessions(server, 0, 1, ref sessions, ref sessionCount);
            int dataSize = Marshal.SizeOf(typeof(SessionInfo));
            // The pointer is held as Int64 so it can be advanced one struct at a time: element i
            // sits at sessions + i * dataSize.
            Int64 current = (Int64)sessions;

            if (retVal != 0)
            {
                for (int i = 0; i < sessionCount; i++)
                {
                    SessionInfo si = (SessionInfo)Marshal.PtrToStructure((System.IntPtr)current, typeof(SessionInfo));
                    current += dataSize;
                    completeList.Add(si.SessionID);
                }

                // The array is allocated by WTS and must be released with WTSFreeMemory, and only
                // after every element has been read.
                WTSFreeMemory(sessions);
            }

            return completeList;
        }

        /// <summary>
        /// The name is trimmed and upper-cased the same way as the session names, so the match
        /// ignores case and surrounding spaces. If no session has that user, the indexer throws
        /// KeyNotFoundException. Waits for the logoff to finish.
        /// </summary>
        private static bool LogOffUser(string userName, IntPtr server)
        {
            userName = userName.Trim().ToUpper();
            List<int> sessionIDs = GetSessionIDs(server);
            Dictionary<string, int> users = GetUserSessionDictionary(server, sessionIDs);
            return WTSLogoffSession(server, users[userName], true);
        }

        /// <summary>
        /// Maps user name to session ID and skips sessions with no user, such as the services
        /// session. If one user has two sessions, the first one found is kept.
        /// </summary>
        private static Dictionary<string, int> GetUserSessionDictionary(IntPtr server, List<int> sessions)
        {
            Dictionary<string, int> names = new Dictionary<string, int>();

            foreach (int sessionID in sessions)
            {
                string userName = GetUserName(sessionID, server);
                if (!string.IsNullOrWhiteSpace(userName) && !names.ContainsKey(userName))
                    names.Add(userName, sessionID);
            }

            return names;
        }

        /// <summary>
        /// Returns the session's user name, upper-cased and trimmed. The buffer is freed in finally
        /// even if conversion throws.
        /// </summary>
        private static string GetUserName(int sessionId, IntPtr server)
        {
            IntPtr buffer = IntPtr.Zero;
            uint strLen = 0;
            string userName = string.Empty;

            try
            {
                WTSQuerySessionInformation(server, sessionId, Info.WTSUserName, out buffer, out strLen);
                userName = Marshal.PtrToStringAnsi(buffer).ToUpper().Trim();
            }
            finally
            {
                WTSFreeMemory(buffer);
            }

            return userName;
        }

        /// <summary>
        /// Every error, including an unknown user, is swallowed. The server handle is closed on
        /// every path.
        /// </summary>
        public static void SignOutUser(string currentUser)
        {
            IntPtr server = WTSOpenServer(Environment.MachineName);
            try
            {
                LogOffUser(currentUser, server);
            }
            catch (Exception)
            {

            }
            finally
            {
                WTSCloseServer(server);
            }
        }
    }
}
