#pragma warning disable 1591

namespace ShadowSense
{
    using ShadowSense.Events;
    using ShadowSense.Models;

    using System;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;

    partial class ShadowSenseDeviceShell
    {
        /// <summary>
        /// [p.68] [25] Sets Touch Reject Maximum Area.
        /// </summary>
        /// <param name="data">The maximum area used for maximum touch rejection. Fingers and palms with size demensions greater than this value will be rejected.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation 
        /// to set the received touch value.</returns>
        /// <remarks>
        /// Defined in the Calibration group.
        /// Calibration Data is RAM global.  It can be written after production, for example.  Default calibration
        /// is set for reasonable touch sensitivity.
        /// <para>
        /// EEPROM is not directly accessed.  This data is always RAM Based.  It can be copied to EEPROM,
        /// if needed for default.
        /// </para>
        /// </remarks>
        public AcknowledgeState SetTouchRejectMaximumArea(ushort data)
        {
            // The blocking form runs the async overload with DefaultTimeout and no cancellation.
            // It reduces the result to its AcknowledgeState.
            return this.SetSynchronousValue(async () => { return await SetTouchRejectMaximumAreaAsync(data); });
        }

        /// <inheritdoc cref="SetTouchRejectMaximumArea(ushort)"/>
        public Task<AcknowledgeEvent> SetTouchRejectMaximumAreaAsync(ushort data)
        {
            // Overloads without a timeout use DefaultTimeout, and overloads without a token use
            // CancellationToken.None. All of them end in the virtual overload, so overriding that
            // one changes every form.
            return this.SetTouchRejectMaximumAreaAsync(data, this.DefaultTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="SetTouchRejectMaximumArea(ushort)"/>
        public Task<AcknowledgeEvent> SetTouchRejectMaximumAreaAsync(ushort data, CancellationToken token)
        {
            return this.SetTouchRejectMaximumAreaAsync(data, this.DefaultTimeout, token);
        }

        /// <inheritdoc cref="SetTouchRejectMaximumArea(ushort)"/>
        public Task<AcknowledgeEvent> SetTouchRejectMaximumAreaAsync(ushort data, Int32 milliSecondsTimeout)
        {
            return this.SetTouchRejectMaximumAreaAsync(data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="SetTouchRejectMaximumArea(ushort)"/>
        public virtual async Task<AcknowledgeEvent> SetTouchRejectMaximumAreaAsync(ushort data, int milliSecondsTimeout, CancellationToken token)
        {
            // Calibration settings share one record, so the whole record is read first and only
            // the maximum area is replaced. This keeps every other calibration field at its
            // current device value when the record is written back.
            var read = await ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            // On a failed read nothing is written, and the read's id, state and retries are
            // returned as the result of the set.
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            // The value is stored without checking it against the minimum area or any range. Any
            // ordering between the minimum and maximum areas is left to the device.
            read.Data.TouchRejectMaximumArea = data;

            // Between the read and this write, the record is not locked. A concurrent change to
            // another calibration field on the device would be overwritten by the values read
            // above.
            var write = await WriteCalibrationDataExAsync(read.Data, milliSecondsTimeout, token);

            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }

        /// <summary>
        /// [p.62] [27] Gets the reading Touch Reject Minimum Area.
        /// </summary>
        /// <param name="data">The minimum area used for minimum touch rejection. Fingers and palms with size demensions less than this value will be rejected automatically.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation 
        /// to get the received touch value.</returns>
        /// <remarks>
        /// When bValue (data) exceeds bMaximumPalmArea, data is rejected as a palm.
        /// The maximum valid value is 4095.
        /// The minimum valid value is 0.
        /// 
        /// Defined in the Calibration group.
        /// Calibration Data is RAM global.  It can be written after production, for example.  Default calibration
        /// is set for reasonable touch sensitivity.
        /// <para>
        /// EEPROM is not directly accessed.  This data is always RAM Based.  It can be copied to EEPROM,
        /// if needed for default.
        /// </para>
        /// </remarks>
        public AcknowledgeState GetTouchRejectMinimumArea(out ushort data)
        {
            // The blocking form gives back the state and places the value in data through
            // GetSynchronousValue, using DefaultTimeout and no cancellation.
            return this.GetSynchronousValue<ushort>(async () => { return await GetTouchRejectMinimumAreaAsync(); }, out data);
        }

        /// <inheritdoc cref="GetTouchRejectMinimumArea(out ushort)"/>
        public Task<AcknowledgeEvent<ushort>> GetTouchRejectMinimumAreaAsync()
        {
            return this.GetTouchRejectMinimumAreaAsync(this.DefaultTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="GetTouchRejectMinimumArea(out ushort)"/>
        public Task<AcknowledgeEvent<ushort>> GetTouchRejectMinimumAreaAsync(CancellationToken token)
        {
            return this.GetTouchRejectMinimumAreaAsync(this.DefaultTimeout, token);
        }

        /// <inheritdoc cref="GetTouchRejectMinimumArea(out ushort)"/>
        public Task<AcknowledgeEvent<ushort>> GetTouchRejectMinimumAreaAsync(int milliSecondsTimeout)
        {
            return this.GetTouchRejectMinimumAreaAsync(milliSecondsTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="GetTouchRejectMinimumArea(out ushort)"/>
        public async virtual Task<AcknowledgeEvent<ushort>> GetTouchRejectMinimumAreaAsync(int milliSecondsTimeout, CancellationToken token)
        {
            // Only the minimum area is taken from the full calibration record. On failure no value
            // is attached, so the out parameter of the blocking overload gets whatever
            // GetSynchronousValue supplies for a missing value.
            var calibrationData = await ReadCalibrationDataExAsync(milliSecondsTimeout, token);
            if (calibrationData.Successful)
            {
                return new AcknowledgeEvent<ushort>(calibrationData.Id, calibrationData.State, calibrationData.Retries, calibrationData.Data.TouchRejectMinimumArea);
            }
            return new AcknowledgeEvent<ushort>(calibrationData.Id, calibrationData.State, calibrationData.Retries);
        }

        /// <summary>
        /// [p.68] [26] Sets Touch Reject Minimum Area.
        /// </summary>
        /// <param name="data">The minimum area used for minimum touch rejection. Fingers and palms with size demensions less than this value will be rejected automatically.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation 
        /// to set the received touch value.</returns>
        /// <remarks>
        /// Defined in the Calibration group.
        /// Calibration Data is RAM global.  It can be written after production, for example.  Default calibration
        /// is set for reasonable touch sensitivity.
        /// <para>
        /// EEPROM is not directly accessed.  This data is always RAM Based.  It can be copied to EEPROM,
        /// if needed for default.
        /// </para>
        /// </remarks>
        public AcknowledgeState SetTouchRejectMinimumArea(ushort data)
        {
            return this.SetSynchronousValue(async () => { return await SetTouchRejectMinimumAreaAsync(data); });
        }

        /// <inheritdoc cref="SetTouchRejectMinimumArea(ushort)"/>
        public Task<AcknowledgeEvent> SetTouchRejectMinimumAreaAsync(ushort data)
        {
            return this.SetTouchRejectMinimumAreaAsync(data, this.DefaultTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="SetTouchRejectMinimumArea(ushort)"/>
        public Task<AcknowledgeEvent> SetTouchRejectMinimumAreaAsync(ushort data, CancellationToken token)
        {
            return this.SetTouchRejectMinimumAreaAsync(data, this.DefaultTimeout, token);
        }

        /// <inheritdoc cref="SetTouchRejectMinimumArea(ushort)"/>
        public Task<AcknowledgeEvent> SetTouchRejectMinimumAreaAsync(ushort data, Int32 milliSecondsTimeout)
        {
            return this.SetTouchRejectMinimumAreaAsync(data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="SetTouchRejectMinimumArea(ushort)"/>
        public virtual async Task<AcknowledgeEvent> SetTouchRejectMinimumAreaAsync(ushort data, int milliSecondsTimeout, CancellationToken token)
        {
            // Same read-modify-write as SetTouchRejectMaximumAreaAsync: read the whole calibration
            // record, replace one field, write it all back, and skip the write on a failed read.
            var read = await ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            // The value is stored as given. The summary above names 0 to 4095 as the valid range,
            // but values up to 65535 are accepted here without a check.
            read.Data.TouchRejectMinimumArea = data;

            var write = await WriteCalibrationDataExAsync(read.Data, milliSecondsTimeout, token);

            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }

        /// <summary>
        /// [p.58] [20] Gets Power Mode saved data.
        /// </summary>
        /// <param name="data"><see cref="PowerModeData"/>. Represents the results of an operation to Read a power mode saved data.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation 
        /// to Read a power mode saved data.</returns>
        /// <remarks>
        /// Defined in the Power group.
        /// </remarks>
        public AcknowledgeState ReadPowerModeData(out PowerModeData data)
        {
            return this.GetSynchronousValue(async () => { return await ReadPowerModeDataAsync(); }, out data);
        }

        /// <inheritdoc cref="ReadPowerModeData(out PowerModeData)"/>
        public Task<AcknowledgeEvent<PowerModeData>> ReadPowerModeDataAsync()
        {
            return this.ReadPowerModeDataAsync(this.DefaultTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="ReadPowerModeData(out PowerModeData)"/>
        public Task<AcknowledgeEvent<PowerModeData>> ReadPowerModeDataAsync(CancellationToken token)
        {
            return this.ReadPowerModeDataAsync(this.DefaultTimeout, token);
        }

        /// <inheritdoc cref="ReadPowerModeData(out PowerModeData)"/>
        public Task<AcknowledgeEvent<PowerModeData>> ReadPowerModeDataAsync(Int32 milliSecondsTimeout)
        {
            return this.ReadPowerModeDataAsync(milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// [p.58] [19] Sets Power Mode saved data.
        /// </summary>
        /// <param name="data"><see cref="PowerModeData"/>. Represents the results of an operation to Write a power mode saved data.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation 
        /// to Write a power mode saved data.</returns>
        /// <remarks>
        /// Defined in the Power group.
        /// </remarks>
        public AcknowledgeState WritePowerModeData(PowerModeData data)
        {
            return this.SetSynchronousValue(async () => { return await WritePowerModeDataAsync(data); });
        }

        /// <inheritdoc cref="WritePowerModeData(PowerModeData)"/>
        public Task<AcknowledgeEvent> WritePowerModeDataAsync(PowerModeData data)
        {
            return this.WritePowerModeDataAsync(data, this.DefaultTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="WritePowerModeData(PowerModeData)"/>
        public Task<AcknowledgeEvent> WritePowerModeDataAsync(PowerModeData data, CancellationToken token)
        {
            return this.WritePowerModeDataAsync(data, this.DefaultTimeout, token);
        }

        /// <inheritdoc cref="WritePowerModeData(PowerModeData)"/>
        public Task<AcknowledgeEvent> WritePowerModeDataAsync(PowerModeData data, Int32 milliSecondsTimeout)
        {
            return this.WritePowerModeDataAsync(data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>[18] Gets Power Mode saved data [Power Mode]</summary>
        /// <param name="data"><see cref="DevicePowerMode"/>. Represents the results of an operation to Read a power mode saved data.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation 
        /// to Read a power mode saved data.</returns>
        /// <remarks>
        /// Defined in the Power group. This request is made using Report ID 3.
        /// </remarks>
        public AcknowledgeState GetPowerMode(out DevicePowerMode data)
        {
            return this.GetSynchronousValue(async () => { return await GetPowerModeAsync(); }, out data);
        }

        /// <inheritdoc cref="GetPowerMode(out DevicePowerMode)"/>
        public Task<AcknowledgeEvent<DevicePowerMode>> GetPowerModeAsync()
        {
            return this.GetPowerModeAsync(this.DefaultTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="GetPowerMode(out DevicePowerMode)"/>
        public Task<AcknowledgeEvent<DevicePowerMode>> GetPowerModeAsync(CancellationToken token)
        {
            return this.GetPowerModeAsync(this.DefaultTimeout, token);
        }

        /// <inheritdoc cref="GetPowerMode(out DevicePowerMode)"/>
        public Task<AcknowledgeEvent<DevicePowerMode>> GetPowerModeAsync(Int32 milliSecondsTimeout)
        {
            return this.GetPowerModeAsync(milliSecondsTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="GetPowerMode(out DevicePowerMode)"/>
        public async virtual Task<AcknowledgeEvent<DevicePowerMode>> GetPowerModeAsync(int milliSecondsTimeout, CancellationToken token)
        {
            // The power mode is one field of the power mode record, so the whole record is read
            // and only that field is returned.
            var modeData = await ReadPowerModeDataAsync(milliSecondsTimeout, token);

            if (modeData.Successful)
            {
                return new AcknowledgeEvent<DevicePowerMode>(modeData.Id, modeData.State, modeData.Retries, modeData.Data.PowerMode);
            }
            return new AcknowledgeEvent<DevicePowerMode>(modeData.Id, modeData.State, modeData.Retries);
        }

        /// <summary>
        /// [p.58] [18] Sets Power Mode saved data.
        /// </summary>
        /// <param name="data"><see cref="DevicePowerMode"/>. Represents the results of an operation to Write a power mode saved data.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation 
        /// to Write a power mode saved data.</returns>
        /// <remarks>
        /// Defined in the Power group.
        /// </remarks>
        public AcknowledgeState SetPowerMode(DevicePowerMode data)
        {
            return this.SetSynchronousValue(async () => { return await SetPowerModeAsync(data); });
        }

        /// <inheritdoc cref="SetPowerMode(DevicePowerMode)"/>
        public Task<AcknowledgeEvent> SetPowerModeAsync(DevicePowerMode data)
        {
            return this.SetPowerModeAsync(data, this.DefaultTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="SetPowerMode(DevicePowerMode)"/>
        public Task<AcknowledgeEvent> SetPowerModeAsync(DevicePowerMode data, CancellationToken token)
        {
            return this.SetPowerModeAsync(data, this.DefaultTimeout, token);
        }

        /// <inheritdoc cref="SetPowerMode(DevicePowerMode)"/>
        public Task<AcknowledgeEvent> SetPowerModeAsync(DevicePowerMode data, Int32 milliSecondsTimeout)
        {
            return this.SetPowerModeAsync(data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="SetPowerMode(DevicePowerMode)"/>
        public async virtual Task<AcknowledgeEvent> SetPowerModeAsync(DevicePowerMode powerMode, int milliSecondsTimeout, CancellationToken token)
        {
            // The power mode record is read first so that its other fields keep their device
            // values. Only PowerMode is replaced before the record is written back.
            var modeData = await ReadPowerModeDataAsync(milliSecondsTimeout, token);

            // A failed read ends the call without writing, so the device's power mode is
            // unchanged.
            if (modeData.Failed)
            {
                return new AcknowledgeEvent(modeData.Id, modeData.State, modeData.Retries);
            }

            modeData.Data.PowerMode = powerMode;

            var write = await WritePowerModeDataAsync(modeData.Data, milliSecondsTimeout, token);

            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }

        /// <summary>[8] Gets Regions Mask data.</summary>
        /// <param name="data"><see cref="RegionsMaskData"/>. Represents the results of an operation to Read Regions Mask saved data.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation 
        /// to Read Regions Mask saved data.</returns>
        /// <remarks>Defined in the Screen Mask group.</remarks>
        public AcknowledgeState ReadRegionsMaskData(out RegionsMaskData data)
        {
            return this.GetSynchronousValue(async () => { return await ReadRegionsMaskDataAsync(); }, out data);
        }

        /// <inheritdoc cref="ReadRegionsMaskData(out RegionsMaskData)"/>
        public Task<AcknowledgeEvent<RegionsMaskData>> ReadRegionsMaskDataAsync()
        {
            return this.ReadRegionsMaskDataAsync(this.DefaultTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="ReadRegionsMaskData(out RegionsMaskData)"/>
        public Task<AcknowledgeEvent<RegionsMaskData>> ReadRegionsMaskDataAsync(CancellationToken token)
        {
            return this.ReadRegionsMaskDataAsync(this.DefaultTimeout, token);
        }

        /// <inheritdoc cref="ReadRegionsMaskData(out RegionsMaskData)"/>
        public Task<AcknowledgeEvent<RegionsMaskData>> ReadRegionsMaskDataAsync(Int32 milliSecondsTimeout)
        {
            return this.ReadRegionsMaskDataAsync(milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>[7] Sets Regions Mask data.</summary>
        /// <param name="data"><see cref="RegionsMaskData"/>. Represents the results of an operation to Write Regions Mask saved data.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation 
        /// to Write Regions Mask saved data.</returns>
        /// <remarks>Defined in the Screen Mask group.</remarks>
        public AcknowledgeState WriteRegionsMaskData(RegionsMaskData data)
        {
            return this.SetSynchronousValue(async () => { return await WriteRegionsMaskDataAsync(data); });
        }

        /// <inheritdoc cref="WriteRegionsMaskData(RegionsMaskData)"/>
        public Task<AcknowledgeEvent> WriteRegionsMaskDataAsync(RegionsMaskData data)
        {
            return this.WriteRegionsMaskDataAsync(data, this.DefaultTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="WriteRegionsMaskData(RegionsMaskData)"/>
        public Task<AcknowledgeEvent> WriteRegionsMaskDataAsync(RegionsMaskData data, CancellationToken token)
        {
            return this.WriteRegionsMaskDataAsync(data, this.DefaultTimeout, token);
        }

        /// <inheritdoc cref="WriteRegionsMaskData(RegionsMaskData)"/>
        public Task<AcknowledgeEvent> WriteRegionsMaskDataAsync(RegionsMaskData data, Int32 milliSecondsTimeout)
        {
            return this.WriteRegionsMaskDataAsync(data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>Gets Screen Mask data.</summary>
        /// <param name="id"><see cref="Regions"/>. Specifies the region to get.</param>
        /// <param name="data"><see cref="ScreenMask"/>. Represents the results of an operation to Read Screen Mask saved data.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation 
        /// to Read Screen Mask saved data.</returns>
        /// <remarks>Defined in the Screen Mask group.</remarks>
        public AcknowledgeState GetRegionMask(Regions id, out ScreenMask data)
        {
            return this.GetSynchronousValue(async () => { return await GetRegionMaskAsync(id); }, out data);
        }

        /// <inheritdoc cref="GetRegionMask(Regions, out ScreenMask)"/>
        public Task<AcknowledgeEvent<ScreenMask>> GetRegionMaskAsync(Regions id)
        {
            return this.GetRegionMaskAsync(id, this.DefaultTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="GetRegionMask(Regions, out ScreenMask)"/>
        public Task<AcknowledgeEvent<ScreenMask>> GetRegionMaskAsync(Regions id, CancellationToken token)
        {
            return this.GetRegionMaskAsync(id, this.DefaultTimeout, token);
        }

        /// <inheritdoc cref="GetRegionMask(Regions, out ScreenMask)"/>
        public Task<AcknowledgeEvent<ScreenMask>> GetRegionMaskAsync(Regions id, Int32 milliSecondsTimeout)
        {
            return this.GetRegionMaskAsync(id, milliSecondsTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="GetRegionMask(Regions, out ScreenMask)"/>
        public async virtual Task<AcknowledgeEvent<ScreenMask>> GetRegionMaskAsync(Regions id, int milliSecondsTimeout, CancellationToken token)
        {
            // Only the four single-region values pass this check. A combined flag value such as
            // Region1 | Region2, or Regions.None, throws before any device traffic, so the switch
            // below always has exactly one matching case.
            if (id != Regions.Region1 && id != Regions.Region2 && id != Regions.Region3 && id != Regions.Region4)
            {
                throw new ArgumentException(nameof(id));
            }

            // The mask is a fresh copy filled field by field from the device record, so changing
            // the returned mask never alters the data read from the controller. Use SetRegionMask
            // to write it back.
            var mask = new ScreenMask();

            var data = await ReadRegionsMaskDataAsync(milliSecondsTimeout, token);

            if (data.Failed)
            {
                // On a failed read this returns a new, unfilled ScreenMask rather than no value,
                // so callers still receive an object whose fields hold whatever ScreenMask's
                // constructor gives them. Check the state before trusting the mask.
                return new AcknowledgeEvent<ScreenMask>(data.Id, data.State, data.Retries, mask);
            }

            // The switch copies each edge separately from the record. The returned mask is
            // detached from data.Data and keeps only the four edge values.
            switch (id)
            {
                case Regions.Region1:
                    mask.Top = data.Data.Region1Mask.Top;
                    mask.Bottom = data.Data.Region1Mask.Bottom;
                    mask.Left = data.Data.Region1Mask.Left;
                    mask.Right = data.Data.Region1Mask.Right;
                    break;
                case Regions.Region2:
                    mask.Top = data.Data.Region2Mask.Top;
                    mask.Bottom = data.Data.Region2Mask.Bottom;
                    mask.Left = data.Data.Region2Mask.Left;
                    mask.Right = data.Data.Region2Mask.Right;
                    break;
                case Regions.Region3:
                    mask.Top = data.Data.Region3Mask.Top;
                    mask.Bottom = data.Data.Region3Mask.Bottom;
                    mask.Left = data.Data.Region3Mask.Left;
                    mask.Right = data.Data.Region3Mask.Right;
                    break;
                case Regions.Region4:
                    mask.Top = data.Data.Region4Mask.Top;
                    mask.Bottom = data.Data.Region4Mask.Bottom;
                    mask.Left = data.Data.Region4Mask.Left;
                    mask.Right = data.Data.Region4Mask.Right;
                    break;
            }

            return new AcknowledgeEvent<ScreenMask>(data.Id, data.State, data.Retries, mask);
        }

        /// <summary>Sets Screen Mask data.</summary>
        /// <param name="id"><see cref="Regions"/>. Specifies the region to set.</param>
        /// <param name="data"><see cref="ScreenMask"/>. Represents the results of an operation to Write Screen Mask saved data.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation 
        /// to Write Screen Mask saved data.</returns>
        /// <remarks>Defined in the Regions Masking group.</remarks>
        public AcknowledgeState SetRegionMask(Regions id, ScreenMask data)
        {
            return this.SetSynchronousValue(async () => { return await SetRegionMaskAsync(id, data); });
        }

        /// <inheritdoc cref="SetRegionMask(Regions, ScreenMask)"/>
        public Task<AcknowledgeEvent> SetRegionMaskAsync(Regions id, ScreenMask data)
        {
            return this.SetRegionMaskAsync(id, data, this.DefaultTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="SetRegionMask(Regions, ScreenMask)"/>
        public Task<AcknowledgeEvent> SetRegionMaskAsync(Regions id, ScreenMask data, CancellationToken token)
        {
            return this.SetRegionMaskAsync(id, data, this.DefaultTimeout, token);
        }

        /// <inheritdoc cref="SetRegionMask(Regions, ScreenMask)"/>
        public Task<AcknowledgeEvent> SetRegionMaskAsync(Regions id, ScreenMask data, Int32 milliSecondsTimeout)
        {
            return this.SetRegionMaskAsync(id, data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="SetRegionMask(Regions, ScreenMask)"/>
        public async virtual Task<AcknowledgeEvent> SetRegionMaskAsync(Regions id, ScreenMask data, int milliSecondsTimeout, CancellationToken token)
        {
            // Same single-region check as in GetRegionMaskAsync. It runs before the read, so an
            // invalid id never costs a round trip to the device.
            if (id != Regions.Region1 && id != Regions.Region2 && id != Regions.Region3 && id != Regions.Region4)
            {
                throw new ArgumentException(nameof(id));
            }

            // This is a read-modify-write. The whole regions mask record is read first so that the
            // other three regions' masks, the enable flags and the touch limits are written back
            // unchanged. Writing a record built from scratch would reset those fields.
            var rm = await ReadRegionsMaskDataAsync(milliSecondsTimeout, token);

            // If the read fails, nothing is written. The result carries the read's id, state and
            // retries, so a caller cannot tell from the result alone whether the read or the write
            // failed.
            if (rm.Failed)
            {
                return new AcknowledgeEvent(rm.Id, rm.State, rm.Retries);
            }

            // Edges are copied one by one into the record's mask for the chosen region. The
            // caller's mask object is not stored, so later changes to it have no effect on the
            // record.
            switch (id)
            {
                case Regions.Region1:
                    rm.Data.Region1Mask.Top = data.Top;
                    rm.Data.Region1Mask.Bottom = data.Bottom;
                    rm.Data.Region1Mask.Left = data.Left;
                    rm.Data.Region1Mask.Right = data.Right;
                    break;
                case Regions.Region2:
                    rm.Data.Region2Mask.Top = data.Top;
                    rm.Data.Region2Mask.Bottom = data.Bottom;
                    rm.Data.Region2Mask.Left = data.Left;
                    rm.Data.Region2Mask.Right = data.Right;
                    break;
                case Regions.Region3:
                    rm.Data.Region3Mask.Top = data.Top;
                    rm.Data.Region3Mask.Bottom = data.Bottom;
                    rm.Data.Region3Mask.Left = data.Left;
                    rm.Data.Region3Mask.Right = data.Right;
                    break;
                case Regions.Region4:
                    rm.Data.Region4Mask.Top = data.Top;
                    rm.Data.Region4Mask.Bottom = data.Bottom;
                    rm.Data.Region4Mask.Left = data.Left;
                    rm.Data.Region4Mask.Right = data.Right;
                    break;
            }

            // The write sends back the whole record, not just the changed region. Any change made
            // on the device between the read and this write is overwritten.
            var write = await WriteRegionsMaskDataAsync(rm.Data, milliSecondsTimeout, token);

            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }

        /// <summary>
        /// [p.58] [33] Gets regions enabled
        /// </summary>
        /// <param name="data"><see cref="Regions"/>. Represents regions count and all regions avilability</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation to Read Regions enabled data</returns>
        /// <remarks>Defined in the Screen Mask group.</remarks>
        public AcknowledgeState GetRegionsEnable(out Regions data)
        {
            return this.GetSynchronousValue(async () => { return await GetRegionsEnableAsync(); }, out data);
        }
        /// <inheritdoc cref="GetRegionsEnable(out Regions)"/>
        public Task<AcknowledgeEvent<Regions>> GetRegionsEnableAsync()
        {
            return this.GetRegionsEnableAsync(this.DefaultTimeout, CancellationToken.None);
        }
        /// <inheritdoc cref="GetRegionsEnable(out Regions)"/>
        public Task<AcknowledgeEvent<Regions>> GetRegionsEnableAsync(CancellationToken token)
        {
            return this.GetRegionsEnableAsync(this.DefaultTimeout, token);
        }
        /// <inheritdoc cref="GetRegionsEnable(out Regions)"/>
        public Task<AcknowledgeEvent<Regions>> GetRegionsEnableAsync(Int32 milliSecondsTimeout)
        {
            return this.GetRegionsEnableAsync(milliSecondsTimeout, CancellationToken.None);
        }
        /// <inheritdoc cref="GetRegionsEnable(out Regions)"/>
        public async virtual Task<AcknowledgeEvent<Regions>> GetRegionsEnableAsync(int milliSecondsTimeout, CancellationToken token)
        {
            // Enable flags and touch limits live in the same regions mask record as the region
            // masks. Every getter and setter in this group therefore reads the full record.
            var data = await ReadRegionsMaskDataAsync(milliSecondsTimeout, token);

            if (data.Failed)
            {
                // A failed read reports 0, which equals no regions enabled. Callers must check the
                // state, because a successful read with every region disabled looks the same.
                return new AcknowledgeEvent<Regions>(data.Id, data.State, data.Retries, 0);
            }

            // Each enable flag in the record maps to one bit of the result. For example, if
            // regions 1 and 3 are enabled, the result is Region1 | Region3.
            Regions regions = Regions.None;
            if (data.Data.Region1Enable)
            {
                regions |= Regions.Region1;
            }
            if (data.Data.Region2Enable)
            {
                regions |= Regions.Region2;
            }
            if (data.Data.Region3Enable)
            {
                regions |= Regions.Region3;
            }
            if (data.Data.Region4Enable)
            {
                regions |= Regions.Region4;
            }

            return new AcknowledgeEvent<Regions>(data.Id, data.State, data.Retries, regions);
        }

        /// <summary>
        /// [p.58] [32] Sets regions enabled
        /// </summary>
        /// <param name="data"><see cref="Regions"/>. Represents regions count and all regions avilability</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation to Set Regions enabled data</returns>
        /// <remarks>
        /// Defined in the Screen Mask group.
        /// <para>See also <seealso cref="Exceptions.InvalidRegionsEnableSetDataException"/></para>
        /// </remarks>
        public AcknowledgeState SetRegionsEnable(Regions data)
        {
            return this.SetSynchronousValue(async () => { return await SetRegionsEnableAsync(data); });
        }
        /// <inheritdoc cref="SetRegionsEnable(Regions)"/>
        public Task<AcknowledgeEvent> SetRegionsEnableAsync(Regions data)
        {
            return this.SetRegionsEnableAsync(data, this.DefaultTimeout, CancellationToken.None);
        }
        /// <inheritdoc cref="SetRegionsEnable(Regions)"/>
        public Task<AcknowledgeEvent> SetRegionsEnableAsync(Regions data, CancellationToken token)
        {
            return this.SetRegionsEnableAsync(data, this.DefaultTimeout, token);
        }
        /// <inheritdoc cref="SetRegionsEnable(Regions)"/>
        public Task<AcknowledgeEvent> SetRegionsEnableAsync(Regions data, Int32 milliSecondsTimeout)
        {
            return this.SetRegionsEnableAsync(data, milliSecondsTimeout, CancellationToken.None);
        }
        /// <inheritdoc cref="SetRegionsEnable(Regions)"/>
        public async virtual Task<AcknowledgeEvent> SetRegionsEnableAsync(Regions data, int milliSecondsTimeout, CancellationToken token)
        {
            // The record is read first so that the region masks and touch limits are written back
            // unchanged, and only the four enable flags are replaced.
            var regionsMaskData = await ReadRegionsMaskDataAsync(milliSecondsTimeout, token);

            if (regionsMaskData.Failed)
            {
                return new AcknowledgeEvent(regionsMaskData.Id, regionsMaskData.State, regionsMaskData.Retries);
            }

            // Every enable flag is rewritten from the bits of data, so any region not named is
            // turned off. For example, passing Region2 alone enables region 2 and disables regions
            // 1, 3 and 4. Bits other than the four region bits are ignored.
            regionsMaskData.Data.Region1Enable = ((data & Regions.Region1) == Regions.Region1);
            regionsMaskData.Data.Region2Enable = ((data & Regions.Region2) == Regions.Region2);
            regionsMaskData.Data.Region3Enable = ((data & Regions.Region3) == Regions.Region3);
            regionsMaskData.Data.Region4Enable = ((data & Regions.Region4) == Regions.Region4);

            var write = await WriteRegionsMaskDataAsync(regionsMaskData.Data, milliSecondsTimeout, token);

            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }

        /// <summary>
        /// [p.54] [29] Gets regions touches allowed
        /// </summary>
        /// <param name="id"><see cref="Regions"/>. Specifies the region to get.</param>
        /// <param name="NumAllowedTouches">Maximum number of allowable touches per region. Gestures in a region are allowed if the count is not exceeded.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation to Get Regions touches allowed data</returns>
        /// <remarks>Defined in the Screen Mask group.</remarks>
        public AcknowledgeState GetRegionsTouchesAllowed(Regions id, out byte NumAllowedTouches)
        {
            return this.GetSynchronousValue(async () => { return await GetRegionsTouchesAllowedAsync(id); }, out NumAllowedTouches);
        }
        /// <inheritdoc cref="GetRegionsTouchesAllowed(Regions, out byte)"/>
        public Task<AcknowledgeEvent<byte>> GetRegionsTouchesAllowedAsync(Regions id)
        {
            return this.GetRegionsTouchesAllowedAsync(id, this.DefaultTimeout, CancellationToken.None);
        }
        /// <inheritdoc cref="GetRegionsTouchesAllowed(Regions, out byte)"/>
        public Task<AcknowledgeEvent<byte>> GetRegionsTouchesAllowedAsync(Regions id, CancellationToken token)
        {
            return this.GetRegionsTouchesAllowedAsync(id, this.DefaultTimeout, token);
        }
        /// <inheritdoc cref="GetRegionsTouchesAllowed(Regions, out byte)"/>
        public Task<AcknowledgeEvent<byte>> GetRegionsTouchesAllowedAsync(Regions id, Int32 milliSecondsTimeout)
        {
            return this.GetRegionsTouchesAllowedAsync(id, milliSecondsTimeout, CancellationToken.None);
        }
        /// <inheritdoc cref="GetRegionsTouchesAllowed(Regions, out byte)"/>
        public async virtual Task<AcknowledgeEvent<byte>> GetRegionsTouchesAllowedAsync(Regions id, int milliSecondsTimeout, CancellationToken token)
        {
            var data = await ReadRegionsMaskDataAsync(milliSecondsTimeout, token);

            if (data.Failed)
            {
                // A failed read reports 10 as the touch count, the same default used below. This
                // value cannot be told apart from a real setting of 10 unless the state is
                // checked.
                return new AcknowledgeEvent<byte>(data.Id, data.State, data.Retries, 10);
            }

            // This stays 10 when id matches no single region, for example Regions.None or a
            // combined flag. Unlike the mask getters, this method does not throw for such an id,
            // and it reports the read's success state anyway.
            byte touchesAllowed = 10;
            switch (id)
            {
                case Regions.Region1:
                    touchesAllowed = data.Data.Region1TouchesAllowed;
                    break;
                case Regions.Region2:
                    touchesAllowed = data.Data.Region2TouchesAllowed;
                    break;
                case Regions.Region3:
                    touchesAllowed = data.Data.Region3TouchesAllowed;
                    break;
                case Regions.Region4:
                    touchesAllowed = data.Data.Region4TouchesAllowed;
                    break;
            }

            return new AcknowledgeEvent<byte>(data.Id, data.State, data.Retries, touchesAllowed);
        }

        /// <summary>
        /// [p.54] [28] Sets regions touches allowed
        /// </summary>
        /// <param name="id"><see cref="Regions"/>. Specifies the region to set.</param>
        /// <param name="TouchesAllowed">Sets the maximum number of allowable touches per region. Gestures in a region are allowed if the count is not exceeded.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation to Set Regions touches allowed data.</returns>
        /// <remarks>Defined in the Screen Mask group.</remarks>
        public AcknowledgeState SetRegionsTouchesAllowed(Regions id, byte TouchesAllowed)
        {
            return this.SetSynchronousValue(async () => { return await SetRegionsTouchesAllowedAsync(id, TouchesAllowed); });
        }
        /// <inheritdoc cref="SetRegionsTouchesAllowed(Regions, byte)"/>
        public Task<AcknowledgeEvent> SetRegionsTouchesAllowedAsync(Regions id, byte TouchesAllowed)
        {
            return this.SetRegionsTouchesAllowedAsync(id, TouchesAllowed, this.DefaultTimeout, CancellationToken.None);
        }
        /// <inheritdoc cref="SetRegionsTouchesAllowed(Regions, byte)"/>
        public Task<AcknowledgeEvent> SetRegionsTouchesAllowedAsync(Regions id, byte TouchesAllowed, CancellationToken token)
        {
            return this.SetRegionsTouchesAllowedAsync(id, TouchesAllowed, this.DefaultTimeout, token);
        }
        /// <inheritdoc cref="SetRegionsTouchesAllowed(Regions, byte)"/>
        public Task<AcknowledgeEvent> SetRegionsTouchesAllowedAsync(Regions id, byte TouchesAllowed, Int32 milliSecondsTimeout)
        {
            return this.SetRegionsTouchesAllowedAsync(id, TouchesAllowed, milliSecondsTimeout, CancellationToken.None);
        }
        /// <inheritdoc cref="SetRegionsTouchesAllowed(Regions, byte)"/>
        public async virtual Task<AcknowledgeEvent> SetRegionsTouchesAllowedAsync(Regions id, byte TouchesAllowed, int milliSecondsTimeout, CancellationToken token)
        {
            // The full record is read so that only the chosen region's touch limit changes. On a
            // failed read nothing is written.
            var rm = await ReadRegionsMaskDataAsync(milliSecondsTimeout, token);

            if (rm.Failed)
            {
                return new AcknowledgeEvent(rm.Id, rm.State, rm.Retries);
            }

            // An id that is not exactly one region matches no case. The record is then written
            // back unchanged and the call can still report success, even though no touch limit was
            // set.
            switch (id)
            {
                case Regions.Region1:
                    // TouchesAllowed is stored as given. No range is checked here, so any byte
                    // value from 0 to 255 is sent to the device.
                    rm.Data.Region1TouchesAllowed = TouchesAllowed;
                    break;
                case Regions.Region2:
                    rm.Data.Region2TouchesAllowed = TouchesAllowed;
                    break;
                case Regions.Region3:
                    rm.Data.Region3TouchesAllowed = TouchesAllowed;
                    break;
                case Regions.Region4:
                    rm.Data.Region4TouchesAllowed = TouchesAllowed;
                    break;
            }

            var write = await WriteRegionsMaskDataAsync(rm.Data, milliSecondsTimeout, token);

            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }

        /// <summary>
        /// [p.54] [16] Gets Screen Mask data.
        /// </summary>
        /// <param name="data"><see cref="ScreenMaskData"/>. Represents the results of an operation to Read Screen Mask saved data.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation 
        /// to Read Screen Mask saved data.</returns>
        public AcknowledgeState ReadScreenMaskData(out ScreenMaskData data)
        {
            return this.GetSynchronousValue(async () => { return await ReadScreenMaskDataAsync(); }, out data);
        }

        /// <inheritdoc cref="ReadScreenMaskData(out ScreenMaskData)"/>
        public Task<AcknowledgeEvent<ScreenMaskData>> ReadScreenMaskDataAsync()
        {
            return this.ReadScreenMaskDataAsync(this.DefaultTimeout, CancellationToken.None);
        }

        /// <inheritdoc cref="ReadScreenMaskData(out ScreenMaskData)"/>
        public Task<AcknowledgeEvent<ScreenMaskData>> ReadScreenMaskDataAsync(CancellationToken token)
        {
            return this.ReadScreenMaskDataAsync(this.DefaultTimeout, token);
        }

        /// <inheritdoc cref="ReadScreenMaskData(out ScreenMaskData)"/>
        public Task<AcknowledgeEvent<ScreenMaskData>> ReadScreenMaskDataAsync(Int32 milliSecondsTimeout)
        {
            return this.ReadScreenMaskDataAsync(milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// [p.54] [15] Sets Screen Mask data.
        /// </summary>
        /// <param name="data"><see cref="ScreenMaskData"/>. Represents the results of an operation to Write Screen Mask saved data.</param>
        /// <returns><see cref="AcknowledgeEvent"/>. Represents the results of an operation 
        /// to Write Screen Mask saved data.</returns>
        /// <remarks>Defined in the Screen Mask group.</remarks>
        public AcknowledgeState WriteScreenMaskData(ScreenMaskData data)
        {
            return this.SetSynchronousValue(async () => { return await WriteScreenMaskDataAsync(data); });
        }
    }
}
