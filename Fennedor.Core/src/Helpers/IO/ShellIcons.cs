/*
 * Wraps two shell32 calls for file-system views. GetIcon asks the shell for a file or folder icon,
 * copies it into a PNG-backed image and always frees the native icon handle. SendToRecycleBin
 * issues a shell delete with undo allowed and all prompts and error dialogs turned off, and turns
 * a failure into an IOException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Fennedor.Helpers.IO
{
    /// <summary>
    /// Icons of files and folders as the Windows shell shows them (shell32 SHGetFileInfo).
    /// </summary>
    internal static class ShellIcons
    {
        private const uint SHGFI_ICON = 0x000000100;
        private const uint SHGFI_LARGEICON = 0x000000000;
        private const uint SHGFI_SMALLICON = 0x000000001;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        /// <summary>
        /// The layout must match the native structure field for field, including the fixed-size
        /// string buffers, because SHGetFileInfo fills it in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// The icon as a frozen BitmapImage (PNG behind it), or null when the shell gives none.
        /// A path that does not exist (yet) gets the icon of its kind.
        /// </summary>
        public static BitmapImage GetIcon(string path, bool isFolder, bool largeIcon)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            var info = new SHFILEINFO();
            // SHGFI_LARGEICON is zero, so the large size is simply the absence of SHGFI_SMALLICON.
            uint flags = SHGFI_ICON | (largeIcon ? SHGFI_LARGEICON : SHGFI_SMALLICON);
            bool exists = isFolder ? System.IO.Directory.Exists(path) : System.IO.File.Exists(path);
            // For a path that does not exist, the shell is told to go by the attribute passed
            // below instead of touching the disk, which yields the generic folder or file icon for
            // that name.
            if (!exists)
                flags |= SHGFI_USEFILEATTRIBUTES;

            SHGetFileInfo(path, isFolder ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf(info), flags);
            // The return value is not checked; an empty icon handle is what marks failure.
            if (info.hIcon == IntPtr.Zero)
                return null;

            try
            {
                // The HICON is copied into a managed bitmap and encoded to PNG bytes, so the
                // returned image no longer depends on the native handle.
                var source = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                using (var stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    return ImageHelper.GetBitmapImage(stream.ToArray());
                }
            }
            finally
            {
                // The caller owns the handle the shell returned, so it is destroyed on every path,
                // including when encoding throws.
                DestroyIcon(info.hIcon);
            }
        }
    }

    /// <summary>
    /// Shell file operations (shell32 SHFileOperation).
    /// </summary>
    internal static class ShellFileOperations
    {
        private const uint FO_DELETE = 0x0003;
        private const ushort FOF_SILENT = 0x0004;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOERRORUI = 0x0400;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        /// <summary>
        /// Deletes the file or folder to the recycle bin without asking; throws IOException when the
        /// shell reports an error or the operation was aborted.
        /// </summary>
        public static void SendToRecycleBin(string path)
        {
            // pFrom is a list of null-terminated names ended by an extra null, hence the two
            // appended nulls; the full path is used because sending to the recycle bin needs a
            // qualified path to keep undo information.
            var op = new SHFILEOPSTRUCT
            {
                wFunc = FO_DELETE,
                pFrom = Path.GetFullPath(path) + "\0\0",
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI,
            };
            int result = SHFileOperation(ref op);
            // A nonzero return and an aborted operation both count as failure; the code is shown
            // in hex, so 2 becomes 0x2.
            if (result != 0 || op.fAnyOperationsAborted)
                throw new IOException($"Moving {path} to the recycle bin failed (0x{result:X})");
        }
    }
}
