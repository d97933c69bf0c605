/*
 * Reads and writes single device settings by round-tripping whole calibration blocks: each getter
 * reads a block and pulls one field out, and each setter reads the block, changes one field and
 * writes the full block back. SeparationThreshold and UsbBootDelay live in the block handled by
 * ReadCalibrationDataAsync and WriteCalibrationDataAsync. The frame-time, LED-brightness,
 * idle-timing and touch-reject fields live in the CalibrationDataEx block, whose read and write
 * are abstract here and supplied by a derived device class. Shorter overloads fill in
 * DefaultTimeout and CancellationToken.None before reaching the virtual worker. The synchronous
 * forms hand a lambda that awaits the parameterless async overload to GetSynchronousValue or
 * SetSynchronousValue.
 */
namespace ShadowSense
{
    using ShadowSense.Events;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    internal abstract partial class ShadowSenseDeviceShell : IShadowSenseDevice, IDisposable
    {
        /// <summary>
        /// Overload that uses DefaultTimeout for both device exchanges the worker below performs,
        /// while honouring the caller's cancellation token.
        /// </summary>
        public Task<AcknowledgeEvent> SetSeparationThresholdAsync(byte data, CancellationToken token)
        {
            return this.SetSeparationThresholdAsync(data, this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent> SetSeparationThresholdAsync(byte data, int milliSecondsTimeout)
        {
            return this.SetSeparationThresholdAsync(data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Read-modify-write of the calibration block: the block is fetched, only
        /// SeparationThreshold is replaced and the whole block is sent back, so every other field
        /// is written back with the value just read from the device. The same timeout goes to the
        /// read and to the write separately. With a 1000 ms timeout, a slow read and a slow write
        /// together can therefore take up to about 2000 ms.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetSeparationThresholdAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            // The read comes first so the write carries the device's current values for all other
            // fields rather than defaults.
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);

            // When the read fails, no write is attempted. The caller gets the read's Id, State and
            // Retries, which tells them which step stopped the operation.
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            // Changes the block object returned by the read, which is then passed unchanged apart
            // from this field to the write.
            read.Data.SeparationThreshold = data;

            var write = await this.WriteCalibrationDataAsync(read.Data, milliSecondsTimeout, token);

            // On a successful read, the result reflects only the write exchange. The read's retry
            // count is not carried into this acknowledgement.
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }

        /// <summary>
        /// Synchronous getter: the out value comes from the awaited GetUsbBootDelayAsync result,
        /// using the default timeout and no cancellation.
        /// </summary>
        public AcknowledgeState GetUsbBootDelay(out byte data)
        {
            return this.GetSynchronousValue(async () => await this.GetUsbBootDelayAsync(), out data);
        }

        /// <summary>
        /// Parameterless overload used by the synchronous getter; it fixes the timeout at
        /// DefaultTimeout and cannot be cancelled.
        /// </summary>
        public Task<AcknowledgeEvent<byte>> GetUsbBootDelayAsync()
        {
            return this.GetUsbBootDelayAsync(this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent<byte>> GetUsbBootDelayAsync(CancellationToken token)
        {
            return this.GetUsbBootDelayAsync(this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent<byte>> GetUsbBootDelayAsync(int milliSecondsTimeout)
        {
            return this.GetUsbBootDelayAsync(milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Reads the whole calibration block just to return its UsbBootDelay byte. A success and a
        /// failure both keep the read's Id, State and Retries, so callers see the same
        /// acknowledgement details either way.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetUsbBootDelayAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);

            // The value is taken from read.Data only on success, so a failed read never touches
            // the data block.
            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.UsbBootDelay);
            }

            // Failure path uses the constructor without a value argument, so the result carries no
            // field read from the block.
            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }

        /// <summary>
        /// Synchronous setter: awaits SetUsbBootDelayAsync with the default timeout and no
        /// cancellation, and returns only the acknowledgement state.
        /// </summary>
        public AcknowledgeState SetUsbBootDelay(byte data)
        {
            return this.SetSynchronousValue(async () => await this.SetUsbBootDelayAsync(data));
        }

        public Task<AcknowledgeEvent> SetUsbBootDelayAsync(byte data)
        {
            return this.SetUsbBootDelayAsync(data, this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent> SetUsbBootDelayAsync(byte data, CancellationToken token)
        {
            return this.SetUsbBootDelayAsync(data, this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent> SetUsbBootDelayAsync(byte data, int milliSecondsTimeout)
        {
            return this.SetUsbBootDelayAsync(data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Same read-modify-write pattern as SetSeparationThresholdAsync on the same calibration
        /// block. Each call costs two device exchanges even when the stored delay already equals
        /// the requested value, because no comparison is made before writing.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetUsbBootDelayAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);

            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            // The byte parameter limits the delay to 0 to 255 by type alone; no further range
            // check happens here.
            read.Data.UsbBootDelay = data;

            var write = await this.WriteCalibrationDataAsync(read.Data, milliSecondsTimeout, token);

            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }

        /// <summary>
        /// Synchronous read of the whole extended block through the parameterless async overload,
        /// with DefaultTimeout and no cancellation.
        /// </summary>
        public AcknowledgeState ReadCalibrationDataEx(out CalibrationDataEx data)
        {
            return this.GetSynchronousValue(async () => await this.ReadCalibrationDataExAsync(), out data);
        }

        public Task<AcknowledgeEvent<CalibrationDataEx>> ReadCalibrationDataExAsync()
        {
            return this.ReadCalibrationDataExAsync(this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent<CalibrationDataEx>> ReadCalibrationDataExAsync(CancellationToken token)
        {
            return this.ReadCalibrationDataExAsync(this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent<CalibrationDataEx>> ReadCalibrationDataExAsync(int milliSecondsTimeout)
        {
            return this.ReadCalibrationDataExAsync(milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Synchronous write of a complete extended block. Every field in the data argument is
        /// sent, so callers building one from scratch overwrite all extended settings at once.
        /// </summary>
        public AcknowledgeState WriteCalibrationDataEx(CalibrationDataEx data)
        {
            return this.SetSynchronousValue(async () => await this.WriteCalibrationDataExAsync(data));
        }

        public Task<AcknowledgeEvent> WriteCalibrationDataExAsync(CalibrationDataEx data)
        {
            return this.WriteCalibrationDataExAsync(data, this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent> WriteCalibrationDataExAsync(CalibrationDataEx data, CancellationToken token)
        {
            return this.WriteCalibrationDataExAsync(data, this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent> WriteCalibrationDataExAsync(CalibrationDataEx data, int milliSecondsTimeout)
        {
            return this.WriteCalibrationDataExAsync(data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// The extended-block accessors from here on follow the same getter and setter shape as
        /// UsbBootDelay, but go through ReadCalibrationDataExAsync and WriteCalibrationDataExAsync.
        /// </summary>
        public AcknowledgeState GetActiveModeFrameTime(out byte data)
        {
            return this.GetSynchronousValue(async () => await this.GetActiveModeFrameTimeAsync(), out data);
        }

        public Task<AcknowledgeEvent<byte>> GetActiveModeFrameTimeAsync()
        {
            return this.GetActiveModeFrameTimeAsync(this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent<byte>> GetActiveModeFrameTimeAsync(CancellationToken token)
        {
            return this.GetActiveModeFrameTimeAsync(this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent<byte>> GetActiveModeFrameTimeAsync(int milliSecondsTimeout)
        {
            return this.GetActiveModeFrameTimeAsync(milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Returns ActiveModeFrameTime from a fresh extended-block read on every call; nothing is
        /// cached between calls.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetActiveModeFrameTimeAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.ActiveModeFrameTime);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }

        public AcknowledgeState SetActiveModeFrameTime(byte data)
        {
            return this.SetSynchronousValue(async () => await this.SetActiveModeFrameTimeAsync(data));
        }

        public Task<AcknowledgeEvent> SetActiveModeFrameTimeAsync(byte data)
        {
            return this.SetActiveModeFrameTimeAsync(data, this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent> SetActiveModeFrameTimeAsync(byte data, CancellationToken token)
        {
            return this.SetActiveModeFrameTimeAsync(data, this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent> SetActiveModeFrameTimeAsync(byte data, int milliSecondsTimeout)
        {
            return this.SetActiveModeFrameTimeAsync(data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Read-modify-write of the extended block for ActiveModeFrameTime. Both the read and the
        /// write get milliSecondsTimeout, and the same token can cancel either stage.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetActiveModeFrameTimeAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            // The extended block must be read first so the unchanged settings, such as the
            // idle-mode and touch-reject fields, go back to the device as they were.
            var read = await this.ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            // A failed read ends the operation with the read's acknowledgement, so nothing is
            // written.
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            // Only this field of the returned block is changed before the write-back.
            read.Data.ActiveModeFrameTime = data;

            // Writes the whole modified extended block; the acknowledgement returned below
            // reflects this write alone.
            var write = await this.WriteCalibrationDataExAsync(read.Data, milliSecondsTimeout, token);

            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }

        public AcknowledgeState GetActiveModeLedBrightness(out byte data)
        {
            return this.GetSynchronousValue(async () => await this.GetActiveModeLedBrightnessAsync(), out data);
        }

        public Task<AcknowledgeEvent<byte>> GetActiveModeLedBrightnessAsync()
        {
            return this.GetActiveModeLedBrightnessAsync(this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent<byte>> GetActiveModeLedBrightnessAsync(CancellationToken token)
        {
            return this.GetActiveModeLedBrightnessAsync(this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent<byte>> GetActiveModeLedBrightnessAsync(int milliSecondsTimeout)
        {
            return this.GetActiveModeLedBrightnessAsync(milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Reads the extended block and returns ActiveModeLedBrightness on success; on failure the
        /// event holds only the read's Id, State and Retries.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetActiveModeLedBrightnessAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.ActiveModeLedBrightness);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }

        public AcknowledgeState SetActiveModeLedBrightness(byte data)
        {
            return this.SetSynchronousValue(async () => await this.SetActiveModeLedBrightnessAsync(data));
        }

        public Task<AcknowledgeEvent> SetActiveModeLedBrightnessAsync(byte data)
        {
            return this.SetActiveModeLedBrightnessAsync(data, this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent> SetActiveModeLedBrightnessAsync(byte data, CancellationToken token)
        {
            return this.SetActiveModeLedBrightnessAsync(data, this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent> SetActiveModeLedBrightnessAsync(byte data, int milliSecondsTimeout)
        {
            return this.SetActiveModeLedBrightnessAsync(data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Read-modify-write of ActiveModeLedBrightness. For example, calling it with 128 and a 500
        /// ms timeout reads the block within 500 ms, sets the field to 128, then writes the block
        /// with another 500 ms allowance.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetActiveModeLedBrightnessAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            // Byte range 0 to 255 is enforced only by the parameter type.
            read.Data.ActiveModeLedBrightness = data;

            var write = await this.WriteCalibrationDataExAsync(read.Data, milliSecondsTimeout, token);

            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }

        /// <summary>
        /// Synchronous getter for a ushort field; the out value comes from the awaited
        /// GetIdleModeFrameTimeAsync result.
        /// </summary>
        public AcknowledgeState GetIdleModeFrameTime(out ushort data)
        {
            return this.GetSynchronousValue(async () => await this.GetIdleModeFrameTimeAsync(), out data);
        }

        public Task<AcknowledgeEvent<ushort>> GetIdleModeFrameTimeAsync()
        {
            return this.GetIdleModeFrameTimeAsync(this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent<ushort>> GetIdleModeFrameTimeAsync(CancellationToken token)
        {
            return this.GetIdleModeFrameTimeAsync(this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent<ushort>> GetIdleModeFrameTimeAsync(int milliSecondsTimeout)
        {
            return this.GetIdleModeFrameTimeAsync(milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// IdleModeFrameTime is a 16-bit field, so the returned event is AcknowledgeEvent of ushort
        /// rather than byte; otherwise the shape matches the byte getters.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ushort>> GetIdleModeFrameTimeAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            if (read.Successful)
            {
                return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries, read.Data.IdleModeFrameTime);
            }

            return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries);
        }

        public AcknowledgeState SetIdleModeFrameTime(ushort data)
        {
            return this.SetSynchronousValue(async () => await this.SetIdleModeFrameTimeAsync(data));
        }

        public Task<AcknowledgeEvent> SetIdleModeFrameTimeAsync(ushort data)
        {
            return this.SetIdleModeFrameTimeAsync(data, this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent> SetIdleModeFrameTimeAsync(ushort data, CancellationToken token)
        {
            return this.SetIdleModeFrameTimeAsync(data, this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent> SetIdleModeFrameTimeAsync(ushort data, int milliSecondsTimeout)
        {
            return this.SetIdleModeFrameTimeAsync(data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Read-modify-write of IdleModeFrameTime on the extended block. Values from 0 to 65535
        /// pass through unchecked, as the ushort type is the only limit here.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetIdleModeFrameTimeAsync(ushort data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.IdleModeFrameTime = data;

            var write = await this.WriteCalibrationDataExAsync(read.Data, milliSecondsTimeout, token);

            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }

        /// <summary>
        /// Synchronous getter returning IdleModeLedBrightness through the parameterless async
        /// overload.
        /// </summary>
        public AcknowledgeState GetIdleModeLedBrightness(out byte data)
        {
            return this.GetSynchronousValue(async () => await this.GetIdleModeLedBrightnessAsync(), out data);
        }

        public Task<AcknowledgeEvent<byte>> GetIdleModeLedBrightnessAsync()
        {
            return this.GetIdleModeLedBrightnessAsync(this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent<byte>> GetIdleModeLedBrightnessAsync(CancellationToken token)
        {
            return this.GetIdleModeLedBrightnessAsync(this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent<byte>> GetIdleModeLedBrightnessAsync(int milliSecondsTimeout)
        {
            return this.GetIdleModeLedBrightnessAsync(milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Reads the extended block and returns IdleModeLedBrightness on success; a failed read
        /// yields the event without a value.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetIdleModeLedBrightnessAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.IdleModeLedBrightness);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }

        public AcknowledgeState SetIdleModeLedBrightness(byte data)
        {
            return this.SetSynchronousValue(async () => await this.SetIdleModeLedBrightnessAsync(data));
        }

        public Task<AcknowledgeEvent> SetIdleModeLedBrightnessAsync(byte data)
        {
            return this.SetIdleModeLedBrightnessAsync(data, this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent> SetIdleModeLedBrightnessAsync(byte data, CancellationToken token)
        {
            return this.SetIdleModeLedBrightnessAsync(data, this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent> SetIdleModeLedBrightnessAsync(byte data, int milliSecondsTimeout)
        {
            return this.SetIdleModeLedBrightnessAsync(data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Read-modify-write of IdleModeLedBrightness. Two calls made at once each read the block
        /// and write it back separately.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetIdleModeLedBrightnessAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.IdleModeLedBrightness = data;

            var write = await this.WriteCalibrationDataExAsync(read.Data, milliSecondsTimeout, token);

            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }

        /// <summary>
        /// Synchronous getter for IdleModeTimeUntilIdle, using the default timeout and no
        /// cancellation.
        /// </summary>
        public AcknowledgeState GetIdleModeTimeUntilIdle(out ushort data)
        {
            return this.GetSynchronousValue(async () => await this.GetIdleModeTimeUntilIdleAsync(), out data);
        }

        public Task<AcknowledgeEvent<ushort>> GetIdleModeTimeUntilIdleAsync()
        {
            return this.GetIdleModeTimeUntilIdleAsync(this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent<ushort>> GetIdleModeTimeUntilIdleAsync(CancellationToken token)
        {
            return this.GetIdleModeTimeUntilIdleAsync(this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent<ushort>> GetIdleModeTimeUntilIdleAsync(int milliSecondsTimeout)
        {
            return this.GetIdleModeTimeUntilIdleAsync(milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Reads the extended block and returns IdleModeTimeUntilIdle, a ushort field, on success.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ushort>> GetIdleModeTimeUntilIdleAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            if (read.Successful)
            {
                return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries, read.Data.IdleModeTimeUntilIdle);
            }

            return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries);
        }

        public AcknowledgeState SetIdleModeTimeUntilIdle(ushort data)
        {
            return this.SetSynchronousValue(async () => await this.SetIdleModeTimeUntilIdleAsync(data));
        }

        public Task<AcknowledgeEvent> SetIdleModeTimeUntilIdleAsync(ushort data)
        {
            return this.SetIdleModeTimeUntilIdleAsync(data, this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent> SetIdleModeTimeUntilIdleAsync(ushort data, CancellationToken token)
        {
            return this.SetIdleModeTimeUntilIdleAsync(data, this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent> SetIdleModeTimeUntilIdleAsync(ushort data, int milliSecondsTimeout)
        {
            return this.SetIdleModeTimeUntilIdleAsync(data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Read-modify-write of IdleModeTimeUntilIdle. A read failure returns early with the read's
        /// acknowledgement; otherwise the result is the write's Id, State and Retries.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetIdleModeTimeUntilIdleAsync(ushort data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.IdleModeTimeUntilIdle = data;

            var write = await this.WriteCalibrationDataExAsync(read.Data, milliSecondsTimeout, token);

            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }

        /// <summary>
        /// Synchronous getter whose out parameter is a bool taken from the extended block's
        /// TouchRejectEnable.
        /// </summary>
        public AcknowledgeState GetTouchRejectEnable(out bool data)
        {
            return this.GetSynchronousValue(async () => await this.GetTouchRejectEnableAsync(), out data);
        }

        public Task<AcknowledgeEvent<bool>> GetTouchRejectEnableAsync()
        {
            return this.GetTouchRejectEnableAsync(this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent<bool>> GetTouchRejectEnableAsync(CancellationToken token)
        {
            return this.GetTouchRejectEnableAsync(this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent<bool>> GetTouchRejectEnableAsync(int milliSecondsTimeout)
        {
            return this.GetTouchRejectEnableAsync(milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Reads the extended block and returns TouchRejectEnable on success, with no value on
        /// failure.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<bool>> GetTouchRejectEnableAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            if (read.Successful)
            {
                return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries, read.Data.TouchRejectEnable);
            }

            return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries);
        }

        public AcknowledgeState SetTouchRejectEnable(bool data)
        {
            return this.SetSynchronousValue(async () => await this.SetTouchRejectEnableAsync(data));
        }

        public Task<AcknowledgeEvent> SetTouchRejectEnableAsync(bool data)
        {
            return this.SetTouchRejectEnableAsync(data, this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent> SetTouchRejectEnableAsync(bool data, CancellationToken token)
        {
            return this.SetTouchRejectEnableAsync(data, this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent> SetTouchRejectEnableAsync(bool data, int milliSecondsTimeout)
        {
            return this.SetTouchRejectEnableAsync(data, milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Read-modify-write of TouchRejectEnable. Changing this flag leaves TouchRejectMaximumArea
        /// as read, since the whole block goes back with only this field changed.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetTouchRejectEnableAsync(bool data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            // The flag is set on the block returned by the read, so the write-back carries the
            // device's other extended settings.
            read.Data.TouchRejectEnable = data;

            var write = await this.WriteCalibrationDataExAsync(read.Data, milliSecondsTimeout, token);

            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }

        /// <summary>
        /// Synchronous getter for TouchRejectMaximumArea, a ushort field of the extended block.
        /// </summary>
        public AcknowledgeState GetTouchRejectMaximumArea(out ushort data)
        {
            return this.GetSynchronousValue(async () => await this.GetTouchRejectMaximumAreaAsync(), out data);
        }

        public Task<AcknowledgeEvent<ushort>> GetTouchRejectMaximumAreaAsync()
        {
            return this.GetTouchRejectMaximumAreaAsync(this.DefaultTimeout, CancellationToken.None);
        }

        public Task<AcknowledgeEvent<ushort>> GetTouchRejectMaximumAreaAsync(CancellationToken token)
        {
            return this.GetTouchRejectMaximumAreaAsync(this.DefaultTimeout, token);
        }

        public Task<AcknowledgeEvent<ushort>> GetTouchRejectMaximumAreaAsync(int milliSecondsTimeout)
        {
            return this.GetTouchRejectMaximumAreaAsync(milliSecondsTimeout, CancellationToken.None);
        }

        /// <summary>
        /// Reads the extended block and returns TouchRejectMaximumArea on success; like the other
        /// getters, it performs one device read per call.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ushort>> GetTouchRejectMaximumAreaAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataExAsync(milliSecondsTimeout, token);

            if (read.Successful)
            {
                return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries, read.Data.TouchRejectMaximumArea);
            }

            return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries);
        }

        /// <summary>
        /// Derived classes supply the actual device read of the extended block. Every extended
        /// getter and setter above calls it with the caller's timeout and token. They rely on
        /// Successful or Failed in the returned event to decide whether Data may be used.
        /// </summary>
        public abstract Task<AcknowledgeEvent<CalibrationDataEx>> ReadCalibrationDataExAsync(int milliSecondsTimeout, CancellationToken token);

        /// <summary>
        /// Derived classes supply the device write of a complete extended block. Every extended
        /// setter passes the block it just read, with one field changed, and relays this call's Id,
        /// State and Retries to its caller.
        /// </summary>
        public abstract Task<AcknowledgeEvent> WriteCalibrationDataExAsync(CalibrationDataEx data, int milliSecondsTimeout, CancellationToken token);
    }
}
