/*
 * Decodes a command string into a Windows action and its payload, runs the action and returns the
 * outcome serialized, usually as a bool. ExecuteCommand is the single entry point. It asks the IPC
 * config layer to split the command string, deserializes the payload into the model each case
 * needs, and passes that to helpers here or in tool classes. The private helpers move files and
 * folders, grant access recursively, and turn sign-out options into shutdown.exe calls. The class
 * keeps no state and cannot be instantiated, so every call stands alone.
 */
namespace Fennedor.Services.ConfigServices.ServiceProviders
{
    using System;
    using System.IO;
    using System.Management.Automation;
    using System.Runtime.InteropServices;
    using System.Text;

    using Fennedor.Services.Tools.Enums.Config;
    using Fennedor.Services.Tools.Internal.Common;
    using Microsoft.Win32;
    using Fennedor.Services.Tools;
    using Fennedor.Services.Tools.Enums;
    using Fennedor.Services.Models;
    using Fennedor.Services.Tools.Models;
    using Fennedor.Services.Tools.Helpers;
    using Fennedor.Services.Tools.Internal.Models;
    using Fennedor.Services.ConfigServices.Tools;
    using Fennedor.Services.ConfigServices.Tools.Windows;
    using Fennedor.Services.Tools.Internal.ConfigIpc;

    internal class WindowsManager
    {
        #region DllImports
        /// <summary>
        /// Win32 call that asks Windows to lock the interactive desktop. It returns false when the
        /// lock request could not be started.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool LockWorkStation();
        #endregion
        #region Constructors
        /// <summary>
        /// The private constructor keeps this a static-only class; every member is reached through
        /// the type.
        /// </summary>
        private WindowsManager() { }

        #endregion
        #region "Public"
        /// <summary>
        /// Resolves the command with GetCommand, then switches on it, and each branch returns a
        /// serialized value. A command with no branch throws NotImplementedException rather than
        /// returning false, so callers must expect that exception.
        /// </summary>
        public static string ExecuteCommand(string commandString)
        {
            (WindowsConfigEnum command, string data) = IpcManager.ConfigService.Windows.GetCommand(commandString);

            switch (command)
            {
                case WindowsConfigEnum.LaunchNotePad:
                    // Starts Notepad in the active user session with empty arguments. The result
                    // only reports whether the launch call succeeded.
                    bool result = WindowsSessionLauncher.TryLaunchInActiveSession(@"C:\Windows\System32\notepad.exe", "", false);
                    return result ? Serialization.Serialize(true) : Serialization.Serialize(false);
                case WindowsConfigEnum.LaunchWirelessDisplay:
                    // The payload deserializes to a bool and falls back to false when it cannot be
                    // read.
                    bool success = WindowsWirelessDisplay.ConfigureMiracastP2P(Serialization.Deserialize(data, false));
                    return Serialization.Serialize(success);
                case WindowsConfigEnum.SetLockScreenImage:
                    return Serialization.Serialize(WindowsLockScreen.SetLockScreenImage(Serialization.Deserialize<LockScreenModel>(data, null)));
                case WindowsConfigEnum.ResetLockScreenImage:
                    return Serialization.Serialize(WindowsLockScreen.ResetLockScreenImage(Serialization.Deserialize<string>(data, null)));
                case WindowsConfigEnum.LockWorkstation:
                    return Serialization.Serialize(WindowsManager.LockWorkStation());
                case WindowsConfigEnum.DeleteItem:
                    // The payload is a path. A folder is checked first and deleted recursively
                    // with its contents, then a file; a path that is neither gives false.
                    // Exceptions from the deletes are not caught here and reach the caller.
                    string pathToDelete = Serialization.Deserialize<string>(data, null);
                    if (Directory.Exists(pathToDelete))
                    {
                        Directory.Delete(pathToDelete, true);
                        return Serialization.Serialize(true);
                    }
                    if (File.Exists(pathToDelete))
                    {
                        File.Delete(pathToDelete);
                        return Serialization.Serialize(true);
                    }
                    return Serialization.Serialize(false);
                case WindowsConfigEnum.MoveItem:
                    // CopyItems moves rather than copies, so the source entries are gone from
                    // their old location afterwards.
                    return Serialization.Serialize(CopyItems(Serialization.Deserialize<FileCopyData>(data, null)));
                case WindowsConfigEnum.CheckEnvironmentVariable:
                    return Serialization.Serialize(WindowsEnvironmentVariables.CheckEnvironmentVariable(Serialization.Deserialize<EnvironmentVariableData>(data, null)));
                case WindowsConfigEnum.SetEnvironmentVariable:
                    return Serialization.Serialize(WindowsEnvironmentVariables.SetEnvironmentVariable(Serialization.Deserialize<EnvironmentVariableData>(data, null)));
                case WindowsConfigEnum.SetOnScreenKeyboardPos:
                    {
                        const string regBase = @"Software\Microsoft\Osk";
                        string opts = Serialization.Deserialize<string>(data, null);

                        if (string.IsNullOrWhiteSpace(opts))
                            return Serialization.Serialize(false);

                        // pipe-separated: SID|X|Y|W|H
                        var parts = opts.Split('|');
                        // Fewer than five fields rejects the request. Any fields after the fifth
                        // are ignored.
                        if (parts.Length < 5)
                            return Serialization.Serialize(false);

                        string sid = parts[0];
                        if (string.IsNullOrWhiteSpace(sid))
                            return Serialization.Serialize(false);

                        // Left and top are required. Width and height fall back to 0, which means
                        // the stored size is left alone; for example "<sid>|100|200|0|abc" writes
                        // WindowLeft 100 and WindowTop 200 and no size values.
                        if (!int.TryParse(parts[1], out int left))
                            return Serialization.Serialize(false);
                        if (!int.TryParse(parts[2], out int top))
                            return Serialization.Serialize(false);

                        if (!int.TryParse(parts[3], out int width))
                            width = 0;
                        if (!int.TryParse(parts[4], out int height))
                            height = 0;

                        // All writes go only to HKU\<SID>.
                        try
                        {
                            bool anyOk = false;
                            // On a 64-bit OS both registry views are tried. anyOk becomes true as
                            // soon as one view could open the SID key and write, so true does not
                            // mean every view was written.
                            foreach (RegistryView view in Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Registry32 })
                            {
                                using (RegistryKey hku = RegistryKey.OpenBaseKey(RegistryHive.Users, view))
                                using (RegistryKey sidRoot = hku.OpenSubKey(sid, writable: true))
                                {
                                    // HKEY_USERS only holds hives of loaded profiles, so a SID
                                    // whose profile is not loaded gives null and that view is
                                    // skipped.
                                    if (sidRoot == null)
                                        continue;

                                    // CreateSubKey opens the key if it exists and creates it
                                    // otherwise.
                                    using (RegistryKey sidOsk = sidRoot.CreateSubKey(regBase))
                                    {
                                        if (sidOsk == null)
                                            continue;

                                        sidOsk.SetValue("WindowLeft", left, RegistryValueKind.DWord);
                                        sidOsk.SetValue("WindowTop", top, RegistryValueKind.DWord);

                                        if (width > 0)
                                            sidOsk.SetValue("WindowWidth", width, RegistryValueKind.DWord);
                                        if (height > 0)
                                            sidOsk.SetValue("WindowHeight", height, RegistryValueKind.DWord);

                                        anyOk = true;
                                    }
                                }
                            }

                            return Serialization.Serialize(anyOk);
                        }
                        catch (Exception err)
                        {
                            // Registry errors such as denied access are logged and reported as
                            // false.
                            Logger.Config.LogError(err, true);
                        }

                        return Serialization.Serialize(false);
                    }
                case WindowsConfigEnum.SetFullPermissions:
                    return Serialization.Serialize(SetFullPermissions(Serialization.Deserialize<string>(data, null)));
                case WindowsConfigEnum.WinShutDown:
                    return Serialization.Serialize(SignOutOfWindows(Serialization.Deserialize<WinShutdownModel>(data, null)));
                case WindowsConfigEnum.KillProcess:
                    return Serialization.Serialize(Fennedor.Services.Tools.Helpers.Internal.WindowsHelper.KillProcess(Serialization.Deserialize<KillProcessModel>(data, null)));
                case WindowsConfigEnum.AddAppToStartUp:
                    return Serialization.Serialize(Fennedor.Services.Tools.Helpers.Internal.WindowsHelper.KillProcess(Serialization.Deserialize<KillProcessModel>(data, null)));
                default:
                    throw new NotImplementedException($"Service for {command} not implemented");
            }

            
        }

        #endregion
        #region "Private"
        /// <summary>
        /// Moves Source into DestinationFolder and returns true unless an exception occurs; a
        /// source that is neither folder nor file also returns true. With ContentsOnly the source
        /// folder's children are moved and the folder itself stays; otherwise the folder is
        /// recreated by name under the destination. For example, C:\a holding x.txt moved to D:\b
        /// gives D:\b\x.txt with ContentsOnly, or D:\b\a\x.txt without.
        /// </summary>
        private static bool CopyItems(FileCopyData data)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(data.Source);
                if (dir.Exists)
                {
                    if (data.ContentsOnly)
                    {
                        DirectoryInfo dest = new DirectoryInfo(data.DestinationFolder);
                        foreach (DirectoryInfo sourceFolder in dir.GetDirectories())
                        {
                            MoveAll(sourceFolder, dest);
                            sourceFolder.Delete(true);
                        }
                        foreach (FileInfo file in dir.GetFiles())
                        {
                            string destPath = Path.Combine(data.DestinationFolder, file.Name);
                            // An existing target file is deleted first because the two-argument
                            // File.Move throws when the destination already exists.
                            if (File.Exists(destPath))
                            {
                                File.Delete(destPath);
                            }

                            File.Move(file.FullName, destPath);
                        }
                    }
                    else
                    {
                        DirectoryInfo sourceFolder = new DirectoryInfo(data.Source);
                        MoveAll(sourceFolder, new DirectoryInfo(data.DestinationFolder));
                        sourceFolder.Delete(true);
                    }
                }
                else
                {
                    FileInfo file = new FileInfo(data.Source);
                    if (file.Exists)
                    {
                        string destPath = Path.Combine(data.DestinationFolder, file.Name);
                        if (File.Exists(destPath))
                        {
                            File.Delete(destPath);
                        }

                        File.Move(file.FullName, destPath);
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Recreates source by name under targetDirRoot, moves its files into that folder, then
        /// recurses into each subfolder. CreateSubdirectory also succeeds when the folder already
        /// exists, so the moved tree merges into any matching folders. A file whose move throws,
        /// for example because a file of that name is already there, is skipped silently.
        /// </summary>
        private static void MoveAll(DirectoryInfo source, DirectoryInfo targetDirRoot)
        {
            DirectoryInfo newDest = targetDirRoot.CreateSubdirectory(source.Name);

            // Move files
            foreach (var item in source.GetFiles())
            {
                try
                {
                    item.MoveTo(Path.Combine(newDest.ToString(), item.Name));
                }
                catch
                {
                }
            }

            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                MoveAll(diSourceSubDir, newDest);
            }
        }
        /// <summary>
        /// A file gets one grant and that grant's result is returned. A folder gets a grant for
        /// itself, then each subfolder is granted and walked recursively, and its direct files are
        /// granted. An existing folder returns true whatever the single grants return, and a path
        /// that does not exist returns false.
        /// </summary>
        private static bool SetFullPermissions(string path)
        {
            FileInfo file = new FileInfo(path);
            if (file.Exists)
            {
                return FileIOHelper.GrantFullAccess(path);
            }

            DirectoryInfo directory = new DirectoryInfo(path);

            if (directory.Exists)
            {
                FileIOHelper.GrantFullAccess(directory.FullName);
                foreach (DirectoryInfo dir in directory.GetDirectories())
                {
                    FileIOHelper.GrantFullAccess(dir.FullName);
                    SetFullPermissions(dir.FullName);
                }
                foreach (FileInfo childFile in directory.GetFiles())
                {
                    FileIOHelper.GrantFullAccess(childFile.FullName);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the chosen option to an action. True only means the request was issued, not that it
        /// finished; an unknown option gives false. WaitSeconds is passed to -t as the delay in
        /// seconds.
        /// </summary>
        private static bool SignOutOfWindows(WinShutdownModel options)
        {
            switch (options.Option)
            {
                case SignOutEnum.SignOut:
                    WindowsPowerOptionsTools.SignOutUser(options.CurrentUser);
                    break;
                case SignOutEnum.ShutDown:
                    // The comment is stripped of command-line special characters before it goes
                    // inside the quotes, so it stays one argument.
                    PowerShellTools.RunDosCommand($"shutdown.exe -s -t {options.WaitSeconds} -d p:0:0 -c \"{SanitizeComment(options.Comment)}\"");
                    break;
                case SignOutEnum.Restart:
                    // Restart passes neither a reason nor a comment.
                    PowerShellTools.RunDosCommand($"shutdown.exe -r -t {options.WaitSeconds}");
                    break;
                case SignOutEnum.Hibernate:
                    PowerShellTools.RunDosCommand($"shutdown.exe -h -t {options.WaitSeconds} -d p:0:0 -c \"{SanitizeComment(options.Comment)}\"");
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Drops double quotes, the cmd characters &amp; | &lt; &gt; ^ % and line breaks, and keeps
        /// every other character in order. Null or empty input is returned as it is. For example,
        /// Backup "done" &amp; reboot becomes Backup done  reboot with two spaces.
        /// </summary>
        private static string SanitizeComment(string comment)
        {
            if (string.IsNullOrEmpty(comment))
                return comment;

            var builder = new StringBuilder(comment.Length);
            foreach (char c in comment)
            {
                if (c == '"' || c == '&' || c == '|' || c == '<' || c == '>' || c == '^' || c == '%' || c == '\r' || c == '\n')
                    continue;
                builder.Append(c);
            }
            return builder.ToString();
        }

        #endregion
    }
}
