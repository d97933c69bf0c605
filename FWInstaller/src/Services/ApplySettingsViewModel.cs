/*
 * Applies a profile to a connected device as a fixed chain of steps, each pairing a status text
 * key with an async step that returns success. ApplySettingsAsync runs the steps in order, sets
 * Activity to each step's text before the step runs, and stops at the first step that reports
 * false. Each Save helper maps one block of DeviceSettings onto a device data object and writes
 * it, skipping blocks the device does not support. The reboot and rescan come last, so they run
 * only after every block was written.
 */
using System;
using System.Threading.Tasks;
using FWInstaller.Helpers;
using ReactiveUI;
using ShadowSense;
using ShadowSense.Events;
using ShadowSense.Models;
using ShadowSense.Services;
using Splat;

namespace FWInstaller.Services
{
    /// <summary>
    /// Writes the settings of a profile to the device block by block (calibration, shadows,
    /// stylus, stylus shadows, liquid rejection, charms, touch modes), then reboots it and
    /// rescans the hardware so the new touch modes take effect. Activity tells the step running
    /// or, at the end, the outcome.
    /// </summary>
    public class ApplySettingsViewModel : ReactiveObject
    {
        /// <summary>
        /// Backs Activity; it starts empty, so nothing is shown before the first step.
        /// </summary>
        private string activity = string.Empty;

        public ApplySettingsViewModel(ApplySettingsRescanMode rescanMode)
        {
            RescanMode = rescanMode;
        }

        /// <summary>
        /// Set at construction and read only by RescanAsync to choose how the rescan is done.
        /// </summary>
        public ApplySettingsRescanMode RescanMode { get; private set; }

        public string Activity
        {
            get => activity;
            // RaiseAndSetIfChanged notifies bindings only when the new text differs from the
            // current one.
            private set => this.RaiseAndSetIfChanged(ref activity, value);
        }

        public async Task<bool> ApplySettingsAsync(IShadowSenseDevice device, DeviceSettings settings)
        {
            // With no device or no settings nothing is written, and the general failure text is
            // shown instead of a step text.
            if (device == null || settings == null)
            {
                Activity = LocalLocalizationHelper.GetText("SaveProfile_ConfigurationSaveFailed");
                return false;
            }

            // Order matters: every settings block is written before the reboot, and the rescan
            // follows the reboot. The lambdas defer each call, so a step runs only when the loop
            // reaches it.
            var steps = new (string key, Func<Task<bool>> apply)[]
            {
                ("SaveProfile_SavingCalibrationSettings", () => SaveCalibrationAsync(device, settings)),
                ("SaveProfile_SavingShadowSettings", () => SaveShadowAsync(device, settings)),
                ("SaveProfile_SavingStylusSettings", () => SaveStylusAsync(device, settings)),
                ("SaveProfile_SavingStylusShadowsSettings", () => SaveStylusShadowsAsync(device, settings)),
                ("SaveProfile_SavingLiquidRejectionSettings", () => SaveLiquidRejectionAsync(device, settings)),
                ("SaveProfile_SavingCharmsSettings", () => SaveCharmsAsync(device, settings)),
                ("SaveProfile_SavingTouchModeSettings", () => SaveTouchModesAsync(device, settings)),
                ("SaveProfile_RequestingReboot", async () => (await device.RebootAsync()).Successful),
                ("SaveProfile_RunningUsbUninstaller", () => RescanAsync(device)),
            };

            // The loop stops at the first failing step, so later steps, including the reboot and
            // rescan, do not run, and blocks already written stay on the device.
            foreach (var (key, apply) in steps)
            {
                Activity = LocalLocalizationHelper.GetText(key);
                if (!await apply())
                {
                    // The failure text key is the step key with "Failed" appended; for example
                    // "SaveProfile_SavingStylusSettings" becomes
                    // "SaveProfile_SavingStylusSettingsFailed".
                    Activity = LocalLocalizationHelper.GetText(key + "Failed");
                    return false;
                }
            }

            Activity = LocalLocalizationHelper.GetText("SaveProfile_ConfigurationSaveSuccess");
            return true;
        }

        private static async Task<bool> SaveCalibrationAsync(IShadowSenseDevice device, DeviceSettings s)
        {
            // Read-modify-write: the block is read first, so fields the profile does not carry
            // keep their device values.
            var calibration = await device.ReadCalibrationDataAsync();
            if (calibration.Failed) return false;
            var c = calibration.Data;
            c.SeparationThreshold = s.SeparationThreshold;
            c.UsbBootDelay = s.UsbBootDelay;
            c.CalibrationPeriod = s.CalibrationPeriod;
            c.FilterDepth = s.FilterDepth;
            c.FilterSize = s.FilterSize;
            c.IRFrequency = s.IRFrequency;
            c.MaximumShadow = s.MaximumShadow;
            c.MinimumShadow = s.MinimumShadow;
            c.NewTouchDelay = s.NewTouchDelay;
            c.RecoverySpeed = s.RecoverySpeed;
            if ((await device.WriteCalibrationDataAsync(c)).Failed) return false;

            // The extended calibration and touch transform blocks are touched only when the device
            // reports support; otherwise they are skipped and the step still succeeds.
            if (device.Supports.CalibrationDataEx)
            {
                var ex = await device.ReadCalibrationDataExAsync();
                if (ex.Failed) return false;
                var e = ex.Data;
                e.ActiveModeFrameTime = s.ActiveModeFrameTime;
                e.ActiveModeLedBrightness = s.ActiveModeLedBrightness;
                e.IdleModeFrameTime = s.IdleModeFrameTime;
                e.IdleModeLedBrightness = s.IdleModeLedBrightness;
                e.IdleModeTimeUntilIdle = s.IdleModeTimeUntilIdle;
                e.TouchRejectEnable = s.TouchRejectEnable;
                e.TouchRejectMinimumArea = s.TouchRejectMinimumArea;
                e.TouchRejectMaximumArea = s.TouchRejectMaximumArea;
                if ((await device.WriteCalibrationDataExAsync(e)).Failed) return false;
            }

            if (device.Supports.TouchTransformData)
            {
                var transform = await device.ReadTouchTransformDataAsync();
                if (transform.Failed) return false;
                var t = transform.Data;
                t.TransformMode = s.TransformMode;
                t.MacTransformEnable = s.MacTransformEnable;
                t.ScreenOrientation = s.ScreenOrientation;
                // A profile without a matrix or alternative transform writes the values of a newly
                // constructed one instead of failing.
                var matrix = s.Transform ?? new DeviceSettingsMatrix3D();
                t.M11 = matrix.M11; t.M12 = matrix.M12; t.M13 = matrix.M13;
                t.M21 = matrix.M21; t.M22 = matrix.M22; t.M23 = matrix.M23;
                t.M31 = matrix.M31; t.M32 = matrix.M32; t.M33 = matrix.M33;
                var alt = s.AltTransform ?? new AltTransform();
                t.TouchPositionGainX = alt.GainX;
                t.TouchPositionOffsetX = alt.OffsetX;
                t.TouchPositionGainY = alt.GainY;
                t.TouchPositionOffsetY = alt.OffsetY;
                if ((await device.WriteTouchTransformDataAsync(t)).Failed) return false;
            }

            return true;
        }

        private static async Task<bool> SaveShadowAsync(IShadowSenseDevice device, DeviceSettings s)
        {
            // A missing screen mask is written as a new ScreenMask, and this block is always
            // written, with the touch confidence carried alongside the four edges.
            var mask = s.ScreenMask ?? new ScreenMask();
            var data = new ScreenMaskData { TopMask = mask.Top, BottomMask = mask.Bottom, LeftMask = mask.Left, RightMask = mask.Right, TouchConfidence = s.TouchConfidence };
            if ((await device.WriteScreenMaskDataAsync(data)).Failed) return false;

            // Devices without region masks succeed once the screen mask alone is written.
            if (!device.Supports.RegionsMaskData) return true;
            var regions = new RegionsMaskData
            {
                Region1Enable = s.Region1Enable, Region1TouchesAllowed = s.Region1TouchesAllowed, Region1Mask = s.Region1Mask ?? new ScreenMask(),
                Region2Enable = s.Region2Enable, Region2TouchesAllowed = s.Region2TouchesAllowed, Region2Mask = s.Region2Mask ?? new ScreenMask(),
                Region3Enable = s.Region3Enable, Region3TouchesAllowed = s.Region3TouchesAllowed, Region3Mask = s.Region3Mask ?? new ScreenMask(),
                Region4Enable = s.Region4Enable, Region4TouchesAllowed = s.Region4TouchesAllowed, Region4Mask = s.Region4Mask ?? new ScreenMask(),
            };
            return (await device.WriteRegionsMaskDataAsync(regions)).Successful;
        }

        private static async Task<bool> SaveStylusAsync(IShadowSenseDevice device, DeviceSettings s)
        {
            // Returns true on unsupported devices, so the step counts as done and the chain goes
            // on; the stylus shadow and liquid rejection steps follow the same pattern.
            if (!device.Supports.StylusData) return true;
            var data = new StylusData
            {
                StylusEnable = s.StylusEnable,
                StylusMinimumArea = s.StylusMinimumArea,
                StylusMaximumArea = s.StylusMaximumArea,
                EraserEnable = s.EraserEnable,
                EraserMinimumArea = s.EraserMinimumArea,
                EraserMaximumArea = s.EraserMaximumArea,
                StylusUpThreshold = s.StylusUpThreshold,
                StylusPalmRejectionRadius = s.StylusPalmRejectionRadius,
            };
            return (await device.WriteStylusDataAsync(data)).Successful;
        }

        private static async Task<bool> SaveStylusShadowsAsync(IShadowSenseDevice device, DeviceSettings s)
        {
            if (!device.Supports.StylusShadowsData) return true;
            var data = new StylusShadowsData
            {
                StylusShadowMinimumArea = s.StylusShadowMinimumArea,
                StylusShadowMaximumArea = s.StylusShadowMaximumArea,
                EraserShadowMinimumArea = s.EraserShadowMinimumArea,
                EraserShadowMaximumArea = s.EraserShadowMaximumArea,
            };
            return (await device.WriteStylusShadowsDataAsync(data)).Successful;
        }

        private static async Task<bool> SaveLiquidRejectionAsync(IShadowSenseDevice device, DeviceSettings s)
        {
            if (!device.Supports.WaterReportData) return true;
            var data = new WaterReportData
            {
                WaterRejectMode = s.WaterRejectMode,
                WaterRejectAmount = s.WaterRejectAmount,
                WaterShadowMinimumArea = s.WaterShadowMinimumArea,
                WaterShadowMaximumArea = s.WaterShadowMaximumArea,
            };
            return (await device.WriteWaterReportDataAsync(data)).Successful;
        }

        private static async Task<bool> SaveCharmsAsync(IShadowSenseDevice device, DeviceSettings s)
        {
            // Each charm block is written only when the device supports it and the profile holds
            // it; a null port block or an empty button list leaves the device's current values in
            // place.
            if (device.Supports.AuxiliaryPortData && s.PortData != null)
            {
                if ((await device.WriteAuxiliaryPortDataAsync(s.PortData)).Failed) return false;
            }

            if (device.Supports.VirtualButtonData && s.VirtualButtonDataList != null && s.VirtualButtonDataList.Count > 0)
            {
                if ((await device.WriteVirtualButtonDataAsync(s.VirtualButtonDataList)).Failed) return false;
            }

            return true;
        }

        private static async Task<bool> SaveTouchModesAsync(IShadowSenseDevice device, DeviceSettings s)
        {
            // Written without any capability check, as a new object built wholly from the profile
            // instead of read from the device first.
            var data = new TouchModesData
            {
                MouseMode = s.MouseMode,
                WindowsTouchDataEnable = s.WindowsTouchDataEnable,
                WindowsTouchPipeEnable = s.WindowsTouchPipeEnable,
                ShadowSenseTouchDataEnable = s.ShadowSenseTouchDataEnable,
                ShadowSenseTouchPipeEnable = s.ShadowSenseTouchPipeEnable,
                MouseDataEnable = s.MouseDataEnable,
                MousePipeEnable = s.MousePipeEnable,
                MouseRightClickEnable = s.MouseRightClickEnable,
                MouseRightClickSensitivity = s.MouseRightClickSensitivity,
                MouseDeadband = s.MouseDeadband,
                MouseMoveTrackModeEnable = s.MouseMoveTrackModeEnable,
                HoverThreshold = s.HoverThreshold,
            };
            return (await device.WriteTouchModesDataAsync(data)).Successful;
        }

        /// <summary>
        /// The touch modes decide which HID collections the bar shows, so the driver is
        /// reinstalled and the hardware rescanned: by UsbUninstaller.exe (External) or here.
        /// </summary>
        private async Task<bool> RescanAsync(IShadowSenseDevice device)
        {
            // The service is resolved from the Splat locator at call time; if none is registered,
            // the step fails.
            var service = Locator.Current.GetService<IShadowSenseService>();
            if (service == null) return false;
            // The second argument is true only for ApplySettingsRescanMode.External; any other
            // mode passes false.
            var result = await service.UninstallAndRescanAsync(device.DevicePath, RescanMode == ApplySettingsRescanMode.External);
            return result.Successful;
        }
    }
}
