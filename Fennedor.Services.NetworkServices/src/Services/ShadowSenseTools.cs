/*
 * Connects the keyboard server's text input to a ShadowSense HID device and reports each submitted
 * text over IPC. GetStatus detects the device, rejects firmware older than the configured minimum,
 * and on success opens the device and starts a background monitor. The monitor swaps the device
 * when its serial number changes and closes it when the device disappears or GetStatus has not
 * succeeded for a minute. SendText always posts the text over IPC and, for non-link text, splits
 * it into keyboard passthrough packets that are written to the device if one is open. Device,
 * DeviceInfo, TheService and submittedTime are static state shared between callers and the monitor
 * task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ShadowSense;
using ShadowSense.Services;
using Fennedor.Services.Tools.Internal.Common;
using Fennedor.Services.Tools.Internal.Models;
using ServerData = Fennedor.Services.Tools.Internal.Models.ServerData;
using Fennedor.Services.Tools.Internal.Settings;
using Fennedor.Services.Tools.Models;
using Fennedor.Services.Tools.Settings;

namespace Fennedor.Services.NetworkServices.Services
{
    internal static class ShadowSenseTools
    {
        private static IShadowSenseDevice Device { get; set; }
        private static ShadowSenseDeviceInfo DeviceInfo { get; set; }
        private static ShadowSenseService TheService { get; set; }
        /// <summary>
        /// Time of the latest successful GetStatus; the monitor closes the device once this is more
        /// than a minute old.
        /// </summary>
        private static DateTime submittedTime;

        /// <summary>
        /// Errors while posting or writing are logged here and not passed back to the request
        /// handler.
        /// </summary>
        public static void SendText(string text, string userName, bool isWebLink)
        {
            try
            {
                var uploadedTextData = new UploadedTextModel
                {
                    IsWebLink = isWebLink,
                    ShadowSenseEnabled = Device is object,
                    TextSent = text,
                    UserName = userName
                };

                // For links only, a slash followed by a carriage return is collapsed to a single
                // slash before posting.
                string sentText = uploadedTextData.TextSent;
                string slashReturn = "/" + '\r';
                if (sentText.Contains(slashReturn) && uploadedTextData.IsWebLink)
                {
                    uploadedTextData.TextSent = sentText.Replace(slashReturn, "/");
                }

                PostUploadedText(uploadedTextData);

                // Links are only reported; plain text is also typed on the device. Without an open
                // device the packets are still built, but nothing is written.
                if (!uploadedTextData.IsWebLink)
                {
                    // The sequence is lazy: each packet is written before the iterator resumes,
                    // clears its shared buffer and sleeps. Collecting it first, for example with
                    // ToList, would leave every packet pointing at the same cleared buffer.
                    var passthroughData = GetPassthroughData(text);
                    foreach (var data in passthroughData)
                    {
                        Device?.WriteComPassThroughData(data);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Network.LogError(ex, true);
            }
        }

        /// <summary>
        /// The send runs on a pool task, so the request thread never waits on IPC; a WebException
        /// from an unreachable receiver is ignored.
        /// </summary>
        private static void PostUploadedText(UploadedTextModel textData)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    var data = new ReactivAppReturnData
                    {
                        Data = Serialization.Serialize(textData),
                        DataType = ServerData.ReactivAppEnum.TextUploaded
                    };
                    var message = Serialization.Serialize(data);

                    var ipcClient = new ZetaIpc.Runtime.Client.IpcClient();
                    ipcClient.Initialize(ReactivSettings.IpcPort);
                    ipcClient.Send(message);
                }
                catch (System.Net.WebException)
                {
                    // don't bother if the Reactiv Suite is not reachable
                }
            });
        }



        /// <summary>
        /// Returns NotAvailable when no device is found and OutOfDate when its firmware is too old;
        /// only an Available result opens the device and renews the one-minute keep-alive.
        /// </summary>
        public static ShadowSenseEnum GetStatus()
        {
            var deviceInfo = ShadowSenseDetect.FindHidDeviceInfo();
            if (deviceInfo is null)
            {
                return ShadowSenseEnum.NotAvailable;
            }

            if (DeviceNeedsUpgrade(deviceInfo))
            {
                return ShadowSenseEnum.OutOfDate;
            }

            UpdateShadowSense(deviceInfo);
            return ShadowSenseEnum.Available;
        }

        /// <summary>
        /// Starts the monitor only when no device is open; later calls just renew submittedTime.
        /// The monitor polls every 100 ms.
        /// </summary>
        private static void UpdateShadowSense(ShadowSenseDeviceInfo newDeviceInfo)
        {
            submittedTime = DateTime.Now;
            if (DeviceInfo is null && newDeviceInfo is object)
            {
                DeviceInfo = newDeviceInfo;
                TheService = new ShadowSenseService(System.Reflection.Assembly.GetExecutingAssembly().Location);
                Device = TheService.GetDevice(DeviceInfo.DevicePath, true);
                _ = Task.Factory.StartNew(() =>
                {
                    while (true)
                    {
                        newDeviceInfo = ShadowSenseDetect.FindHidDeviceInfo();
                        // Closes everything and clears DeviceInfo, so the next successful
                        // GetStatus opens the device again and starts a fresh monitor.
                        if (newDeviceInfo is null || submittedTime < DateTime.Now.AddMinutes(-1d))
                        {
                            Device?.Dispose();
                            Device = null;
                            TheService?.Dispose();
                            TheService = null;
                            DeviceInfo = null;
                            break;
                        }
                        // A different device is now attached, so the old device and service are
                        // disposed and new ones are opened for the new path.
                        if (DeviceInfo.SerialNumber != newDeviceInfo.SerialNumber)
                        {
                            Device?.Dispose();
                            TheService?.Dispose();
                            DeviceInfo = newDeviceInfo;
                            TheService = new ShadowSenseService();
                            Device = TheService.GetDevice(DeviceInfo.DevicePath, true);
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                });
            }
        }

        private static bool DeviceNeedsUpgrade(ShadowSenseDeviceInfo deviceInfo)
        {
            // && binds tighter than ||, so with a minimum of (2, 5) a device at 2.4 needs an
            // upgrade while 2.5 and 3.0 do not.
            var (major, minor) = NetworkSettings.MinimumSupportedFirmware;
            return deviceInfo is null || deviceInfo.DeviceVersion.Major < major || deviceInfo.DeviceVersion.Major == major && deviceInfo.DeviceVersion.Minor < minor;
        }

        /// <summary>
        /// Each character becomes one byte: newline is sent as 13 (carriage return) and other
        /// characters are cast to byte, keeping only the low 8 bits. Packets hold at most
        /// MaxPayloadSize - 1 bytes, so with 5 ten characters give packets of 4, 4 and 2. Empty
        /// text yields nothing.
        /// </summary>
        private static IEnumerable<ComPassThroughData> GetPassthroughData(string text)
        {
            if (text.Length > 0)
            {
                var textBuffer = new List<byte>(NetworkSettings.MaxPayloadSize);
                int numberOfCharacters = 0;

                for (int i = 0; i < text.Length; i++)
                {
                    if (!HandleUnicode(text, i))
                    {
                        if (text[i] == '\n')
                        {
                            textBuffer.Add(13);
                        }
                        else
                        {
                            textBuffer.Add((byte)text[i]);
                        }

                        numberOfCharacters++;
                    }

                    if (numberOfCharacters == NetworkSettings.MaxPayloadSize - 1)
                    {
                        yield return new ComPassThroughData
                        {
                            KeyboardModifier = ComPassThroughKeyboardModifier.None,
                            PacketType = ComPassThroughPacketType.Keyboard,
                            Payload = textBuffer
                        };

                        numberOfCharacters = 0;
                        textBuffer.Clear();
                        // The delay runs when the consumer asks for the next packet, spacing
                        // packets on the device.
                        System.Threading.Thread.Sleep(NetworkSettings.KeyPackageSendDelay);
                    }
                }

                if (numberOfCharacters > 0)
                {
                    // The final partial packet is also delayed, before it is returned.
                    System.Threading.Thread.Sleep(NetworkSettings.KeyPackageSendDelay);
                    yield return new ComPassThroughData
                    {
                        KeyboardModifier = ComPassThroughKeyboardModifier.None,
                        PacketType = ComPassThroughPacketType.Keyboard,
                        Payload = textBuffer
                    };
                }
            }
        }

        /// <summary>
        /// Always returns false, so every character takes the byte path in GetPassthroughData.
        /// </summary>
        private static bool HandleUnicode(string text, int index)
        {
            return false;
        }
    }
}
