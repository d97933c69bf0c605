using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Microsoft.Win32;

using Fennedor.Services.Models;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Settings;

namespace Fennedor.Services.ConfigServices.Tools
{
    /// <summary>
    /// Sets the machine lock screen image through the PersonalizationCSP policy values.
    /// </summary>
    public static class WindowsLockScreen
    {
        private const string CspPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\PersonalizationCSP";

        /// <summary>
        /// Scales and crops the background to the screen and saves it as JPEG at SavePath. When asked,
        /// draws the QR code with its title in the bottom-right corner and saves that at
        /// WatermarkSavePath (or over SavePath when none is given). The last image saved becomes the
        /// lock screen image.
        /// </summary>
        public static bool SetLockScreenImage(LockScreenModel info)
        {
            if (info == null || string.IsNullOrWhiteSpace(info.SavePath) || !File.Exists(info.BackgroundImagePath))
            {
                return false;
            }

            try
            {
                string lockScreenPath = info.SavePath;
                using (Image image = ImageHelpers.ResizeAndClipImage(info))
                {
                    if (image == null)
                    {
                        return false;
                    }

                    using (var bitmap = new Bitmap(image))
                    {
                        SaveJpeg(bitmap, info.SavePath);
                        if (info.ShowQrImage && !string.IsNullOrWhiteSpace(info.QRMessage))
                        {
                            DrawQrCode(bitmap, info.QRMessage, info.QRTitle);
                            if (!string.IsNullOrWhiteSpace(info.WatermarkSavePath))
                            {
                                lockScreenPath = info.WatermarkSavePath;
                            }
                            SaveJpeg(bitmap, lockScreenPath);
                        }
                    }
                }

                SetPolicyImage(lockScreenPath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Config.LogError(ex, true);
                return false;
            }
        }

        /// <summary>
        /// Points the lock screen back at the given original image, or clears the policy when there
        /// is none.
        /// </summary>
        public static bool ResetLockScreenImage(string originalImagePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(originalImagePath) && File.Exists(originalImagePath))
                {
                    SetPolicyImage(originalImagePath);
                    return true;
                }

                using (var key = Registry.LocalMachine.OpenSubKey(CspPath, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue("LockScreenImagePath", false);
                        key.DeleteValue("LockScreenImageUrl", false);
                        key.DeleteValue("LockScreenImageStatus", false);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Config.LogError(ex, true);
                return false;
            }
        }

        private static void SetPolicyImage(string imagePath)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(CspPath))
            {
                key.SetValue("LockScreenImagePath", imagePath, RegistryValueKind.String);
                key.SetValue("LockScreenImageUrl", imagePath, RegistryValueKind.String);
                key.SetValue("LockScreenImageStatus", 1, RegistryValueKind.DWord);
            }
        }

        private static void DrawQrCode(Bitmap bitmap, string message, string title)
        {
            using (Bitmap qr = NetworkSettings.GetQrImage(message, 8))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                if (qr == null)
                {
                    return;
                }

                int margin = bitmap.Height / 20;
                int size = Math.Min(qr.Width, bitmap.Height / 4);
                int x = bitmap.Width - size - margin;
                int y = bitmap.Height - size - margin;
                g.DrawImage(qr, new Rectangle(x, y, size, size));

                if (!string.IsNullOrWhiteSpace(title))
                {
                    using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(8, size / 10f)))
                    {
                        SizeF textSize = g.MeasureString(title, font);
                        g.DrawString(title, font, Brushes.White, x + (size - textSize.Width) / 2, y - textSize.Height);
                    }
                }
            }
        }

        private static void SaveJpeg(Image image, string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            image.Save(path, ImageFormat.Jpeg);
        }
    }
}
