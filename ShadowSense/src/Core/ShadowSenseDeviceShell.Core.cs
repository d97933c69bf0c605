/*
 * Implements the device-facing API of a touch-sensor device shell on top of a small set of
 * abstract whole-block reads and writes that derived device types provide. Blocking calls run the
 * matching async call on the thread pool. They return only the AcknowledgeState and pass any
 * payload back through an out parameter. Single-field getters read a whole settings block and copy
 * one field into a new event that keeps the read's Id, State and Retries. Single-field setters
 * read the block, change one field and write the whole block back, and skip the write when the
 * read fails. Setting Version rebuilds Supports, and DefaultTimeout is read afresh on every call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ShadowSense.Events;
using ShadowSense.Models;

namespace ShadowSense
{
    /// <summary>
    /// Core part of the shell: identity, state and the stream properties a device type provides,
    /// the abstract report reads and writes it implements, and every overload that the other
    /// parts do not declare. As there, overloads without a timeout use DefaultTimeout, overloads
    /// without a token use CancellationToken.None, and all of them end in the
    /// (milliSecondsTimeout, token) form.
    /// </summary>
    internal abstract partial class ShadowSenseDeviceShell : IShadowSenseDevice, IDisposable
    {
        /// <summary>
        /// The base constructor runs before any derived constructor body, so DefaultTimeout already
        /// holds ShadowSenseDevice.TIMEOUT when a derived constructor starts. A derived constructor
        /// that issues a device call through a short overload therefore already has a timeout.
        /// Callers can replace the value later through the public setter.
        /// </summary>
        protected ShadowSenseDeviceShell()
        {
            this.DefaultTimeout = ShadowSenseDevice.TIMEOUT;
        }

        #region Identity and state
        /// <summary>
        /// Derived types report their own lifetime here. None of the helpers in this class check
        /// IsDisposed or IsOpen before starting a read or write. Any refusal to talk to a closed or
        /// disposed device has to come from the abstract implementations.
        /// </summary>
        public abstract bool IsDisposed { get; }

        public abstract bool IsOpen { get; }

        /// <summary>
        /// Only derived types can assign this (the setter is protected). It stays null until one of
        /// them does.
        /// </summary>
        public string DevicePath { get; protected set; }

        public string Name { get; protected set; }

        /// <summary>
        /// Backing store for Version, kept as a field so that the Version setter and the Supports
        /// getter can both build capabilities from it.
        /// </summary>
        private ShadowSenseVersion version;
        /// <summary>
        /// Cached capabilities. It is null until Version is assigned or Supports is read for the
        /// first time, and it is replaced on every Version assignment.
        /// </summary>
        private ShadowSenseSupports supports;

        /// <summary>
        /// Version and Supports are coupled: every assignment of Version recomputes capabilities,
        /// so Supports never describes an older version than the one stored here.
        /// </summary>
        public ShadowSenseVersion Version
        {
            get { return this.version; }
            protected set
            {
                this.version = value;
                // The object is rebuilt even when the same version is assigned again. A reader
                // that holds a Supports reference from before the assignment keeps the old
                // instance, not the new one.
                this.supports = new ShadowSenseSupports(value);
            }
        }

        /// <summary>
        /// Separate from the device's serial number block. SetSerialNumberAsync writes the device
        /// but never touches this property, so a derived type that caches the serial here has to
        /// refresh it itself after a write.
        /// </summary>
        public string Serial { get; protected set; }

        /// <summary>
        /// Capabilities of the firmware, worked out again whenever Version is set.
        /// </summary>
        public ShadowSenseSupports Supports => this.supports ?? (this.supports = new ShadowSenseSupports(this.version));

        /// <summary>
        /// Read at the moment a short overload runs, so a change affects calls started afterwards
        /// and not calls already waiting. The single-field setters hand the same value to their
        /// read and to their write. A single set can therefore wait for this timeout once per step,
        /// up to twice in total.
        /// </summary>
        public int DefaultTimeout { get; set; }

        /// <summary>
        /// Abstract switches implemented by derived types. Nothing in this class reads or assigns
        /// any of the Enable properties or LogOn, so their whole effect lives in the
        /// implementations.
        /// </summary>
        public abstract bool EnableTouchData { get; set; }

        public abstract bool EnableShapeData { get; set; }

        public abstract bool EnableAngleData { get; set; }

        public abstract bool EnableLedData { get; set; }

        public abstract bool LogOn { get; set; }
        #endregion

        #region Streams
        /// <summary>
        /// Every stream is supplied by the derived type. Three of them share DeviceConfiguration as
        /// their element type, so a subscriber cannot tell them apart by type alone and must choose
        /// the property it subscribes to.
        /// </summary>
        public abstract IObservable<DeviceConfiguration> DeviceConfigurationObservable { get; }
        public abstract IObservable<DeviceConfiguration> RevisionNumberObservable { get; }
        public abstract IObservable<DeviceConfiguration> SensorStatusObservable { get; }
        public abstract IObservable<ShadowSenseTouch> TouchReportObservable { get; }
        public abstract IObservable<ShadowSenseTouchFrame> TouchFrameReportObservable { get; }
        public abstract IObservable<ShadowSenseShape> ShapeReportObservable { get; }
        public abstract IObservable<ShadowSenseAngle> AngleReportObservable { get; }
        public abstract IObservable<ShadowSenseLedDelta> LedDeltaReportObservable { get; }
        public abstract IObservable<PhysicalSize> PhysicalSizeObservable { get; }
        public abstract IObservable<Camera> CameraSetupObservable { get; }
        public abstract IObservable<CalibrationStatus> CalibrationStatusObservable { get; }
        public abstract IObservable<ShadowSenseSensorPositions> SensorPositionsObservable { get; }
        /// <summary>
        /// Carries the same ShadowSenseAngle type as AngleReportObservable. The two are
        /// distinguished only by which property is subscribed to, never by the values themselves.
        /// </summary>
        public abstract IObservable<ShadowSenseAngle> NVISAngleObservable { get; }
        public abstract IObservable<ResponseData> ComStatusObservable { get; }
        #endregion

        #region Helpers
        /// <summary>
        /// Runs the async read on the thread pool and blocks until it ends, so no caller context
        /// is needed to finish it. data gets the event's Data, which is default on failure.
        /// </summary>
        protected AcknowledgeState GetSynchronousValue<T>(Func<Task<AcknowledgeEvent<T>>> action, out T data)
        {
            // Task.Run's overload for a Func returning a Task unwraps the inner task. GetResult
            // therefore blocks until the device reply itself has completed, not merely until the
            // lambda has started. The calling thread stays blocked for the whole exchange,
            // including every retry the implementation makes.
            var result = Task.Run(action).GetAwaiter().GetResult();
            // Data is copied out whatever the state turned out to be. Callers of every blocking
            // getter must check the returned AcknowledgeState before using the out value, because
            // on a failed read it is just whatever the event was built with.
            data = result.Data;
            return result.State;
        }

        /// <summary>
        /// Blocking counterpart for calls whose reply has no payload. Only the State survives; the
        /// event's Id and Retries are dropped here, so code that needs retry counts must use the
        /// Async form instead.
        /// </summary>
        protected AcknowledgeState SetSynchronousValue(Func<Task<AcknowledgeEvent>> action)
        {
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException. For example, an ArgumentException thrown inside
            // SetTransformAsync reaches a caller of SetTransform unwrapped and can be caught by
            // its own type.
            return Task.Run(action).GetAwaiter().GetResult().State;
        }

        /// <summary>
        /// Closes the log only when it exists and reports IsOpen, so calling this on a null or
        /// already closed log does nothing. Any exception from Close is swallowed, so a teardown
        /// sequence continues with its next step. Unlike SafeDispose, the caller's reference is
        /// left as it is.
        /// </summary>
        protected void SafeClose<T>(ref T log) where T : ShadowSenseLog
        {
            try
            {
                if (log != null && log.IsOpen)
                {
                    log.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes the caller's field by ref, clears it, then disposes the captured object and
        /// swallows any exception. For example, SafeDispose(ref port) called twice disposes port
        /// once, because the second call finds the field already null.
        /// </summary>
        protected void SafeDispose<T>(ref T item) where T : class, IDisposable
        {
            var local = item;
            // The field is cleared before Dispose runs. This holds even when Dispose throws, and a
            // re-entrant call made from inside the object's own Dispose sees null and returns
            // without disposing twice.
            item = null;
            try
            {
                local?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Empty hook that derived types override to release their resources. Dispose() calls it
        /// with true, and nothing here records that disposal already happened. A repeated Dispose()
        /// therefore runs the override again, so overrides must tolerate being called more than
        /// once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Runs only after Dispose(true) returns. If the override throws, this line is skipped
            // and finalization stays enabled for the object.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Overloads and settings
        /// <summary>
        /// Blocks until OpenDeviceAsync finishes on a thread pool thread and returns its bool
        /// unchanged. Exceptions thrown while opening reach the caller unwrapped rather than as a
        /// false result.
        /// </summary>
        public bool OpenDevice() => Task.Run(() => this.OpenDeviceAsync()).GetAwaiter().GetResult();
        /// <summary>
        /// Same blocking pattern for closing. An exception from CloseDeviceAsync propagates to the
        /// caller, so teardown code that must keep going has to catch it.
        /// </summary>
        public void CloseDevice() => Task.Run(() => this.CloseDeviceAsync()).GetAwaiter().GetResult();
        public abstract Task<bool> OpenDeviceAsync();
        public abstract Task CloseDeviceAsync();
        /// <summary>
        /// Blocking detach that always uses DefaultTimeout with no cancellation. retryCount keeps
        /// its default of 2 unless the caller passes another value, and it flows unchanged down to
        /// the abstract form.
        /// </summary>
        public AcknowledgeState HidDetach(short slaveId, int retryCount = 2) => this.SetSynchronousValue(async () => await this.HidDetachAsync(slaveId, retryCount));
        /// <summary>
        /// With one int after slaveId, overload resolution prefers this form, because the timeout
        /// form would need its retryCount default filled in. For example, HidDetachAsync(id, 500)
        /// asks for 500 retries with DefaultTimeout, not a 500 timeout; pass a timeout as
        /// HidDetachAsync(id, 500, 2) or with a named argument.
        /// </summary>
        public Task<AcknowledgeEvent> HidDetachAsync(short slaveId, int retryCount = 2) => this.HidDetachAsync(slaveId, this.DefaultTimeout, CancellationToken.None, retryCount);
        public Task<AcknowledgeEvent> HidDetachAsync(short slaveId, CancellationToken token, int retryCount = 2) => this.HidDetachAsync(slaveId, this.DefaultTimeout, token, retryCount);
        public Task<AcknowledgeEvent> HidDetachAsync(short slaveId, int milliSecondsTimeout, int retryCount = 2) => this.HidDetachAsync(slaveId, milliSecondsTimeout, CancellationToken.None, retryCount);
        /// <summary>
        /// Every detach path ends here with an explicit retryCount. How retries are counted against
        /// the timeout is decided by the derived implementation.
        /// </summary>
        public abstract Task<AcknowledgeEvent> HidDetachAsync(short slaveId, int milliSecondsTimeout, CancellationToken token, int retryCount);
        /// <summary>
        /// Blocking whole-block read: the block arrives in data and the acknowledgement state is
        /// returned. Every Read* blocking wrapper below follows this same shape.
        /// </summary>
        public AcknowledgeState ReadAuxiliaryPortData(out AuxiliaryPortData data) => this.GetSynchronousValue(async () => await this.ReadAuxiliaryPortDataAsync(), out data);
        public Task<AcknowledgeEvent<AuxiliaryPortData>> ReadAuxiliaryPortDataAsync() => this.ReadAuxiliaryPortDataAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<AuxiliaryPortData>> ReadAuxiliaryPortDataAsync(CancellationToken token) => this.ReadAuxiliaryPortDataAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<AuxiliaryPortData>> ReadAuxiliaryPortDataAsync(int milliSecondsTimeout) => this.ReadAuxiliaryPortDataAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Implemented by derived types. The returned event's Id, State and Retries describe this
        /// single transfer and nothing else.
        /// </summary>
        public abstract Task<AcknowledgeEvent<AuxiliaryPortData>> ReadAuxiliaryPortDataAsync(int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// The calibration block backs nine single-field helpers below: CalibrationPeriod,
        /// FilterDepth, FilterSize, IRFrequency, MaximumShadow, MinimumShadow, NewTouchDelay,
        /// RecoverySpeed and SeparationThreshold. Reading the block once here and taking several
        /// fields from data costs one device round trip instead of one per field.
        /// </summary>
        public AcknowledgeState ReadCalibrationData(out CalibrationData data) => this.GetSynchronousValue(async () => await this.ReadCalibrationDataAsync(), out data);
        public Task<AcknowledgeEvent<CalibrationData>> ReadCalibrationDataAsync() => this.ReadCalibrationDataAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<CalibrationData>> ReadCalibrationDataAsync(CancellationToken token) => this.ReadCalibrationDataAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<CalibrationData>> ReadCalibrationDataAsync(int milliSecondsTimeout) => this.ReadCalibrationDataAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Each call is one device round trip. The calibration setters call this and then
        /// WriteCalibrationDataAsync, passing the same timeout and token to both.
        /// </summary>
        public abstract Task<AcknowledgeEvent<CalibrationData>> ReadCalibrationDataAsync(int milliSecondsTimeout, CancellationToken token);
        public abstract Task<AcknowledgeEvent<PowerModeData>> ReadPowerModeDataAsync(int milliSecondsTimeout, CancellationToken token);
        public abstract Task<AcknowledgeEvent<RegionsMaskData>> ReadRegionsMaskDataAsync(int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Backs both GetCompilerOptionsAsync and GetRevisionNumberAsync. Each of those performs
        /// its own read of this block, so calling both costs two round trips.
        /// </summary>
        public AcknowledgeState ReadRevisionNumberData(out RevisionNumberData data) => this.GetSynchronousValue(async () => await this.ReadRevisionNumberDataAsync(), out data);
        public Task<AcknowledgeEvent<RevisionNumberData>> ReadRevisionNumberDataAsync() => this.ReadRevisionNumberDataAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<RevisionNumberData>> ReadRevisionNumberDataAsync(CancellationToken token) => this.ReadRevisionNumberDataAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<RevisionNumberData>> ReadRevisionNumberDataAsync(int milliSecondsTimeout) => this.ReadRevisionNumberDataAsync(milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent<RevisionNumberData>> ReadRevisionNumberDataAsync(int milliSecondsTimeout, CancellationToken token);
        public abstract Task<AcknowledgeEvent<ScreenMaskData>> ReadScreenMaskDataAsync(int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// The serial number block is read only by GetSerialNumberAsync. SetSerialNumberAsync
        /// writes it without reading it first.
        /// </summary>
        public AcknowledgeState ReadSerialNumberData(out SerialNumberData data) => this.GetSynchronousValue(async () => await this.ReadSerialNumberDataAsync(), out data);
        public Task<AcknowledgeEvent<SerialNumberData>> ReadSerialNumberDataAsync() => this.ReadSerialNumberDataAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<SerialNumberData>> ReadSerialNumberDataAsync(CancellationToken token) => this.ReadSerialNumberDataAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<SerialNumberData>> ReadSerialNumberDataAsync(int milliSecondsTimeout) => this.ReadSerialNumberDataAsync(milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent<SerialNumberData>> ReadSerialNumberDataAsync(int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Holds the stylus and eraser shadow area limits. Four getters and four setters below go
        /// through this block; the palm rejection radius and up threshold come from
        /// ReadStylusDataAsync instead.
        /// </summary>
        public AcknowledgeState ReadStylusShadowsData(out StylusShadowsData data) => this.GetSynchronousValue(async () => await this.ReadStylusShadowsDataAsync(), out data);
        public Task<AcknowledgeEvent<StylusShadowsData>> ReadStylusShadowsDataAsync() => this.ReadStylusShadowsDataAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<StylusShadowsData>> ReadStylusShadowsDataAsync(CancellationToken token) => this.ReadStylusShadowsDataAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<StylusShadowsData>> ReadStylusShadowsDataAsync(int milliSecondsTimeout) => this.ReadStylusShadowsDataAsync(milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent<StylusShadowsData>> ReadStylusShadowsDataAsync(int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Twelve single-field helpers share this touch modes block, the largest group here.
        /// Changing several of those fields through the setters costs one read and one write per
        /// field.
        /// </summary>
        public AcknowledgeState ReadTouchModesData(out TouchModesData data) => this.GetSynchronousValue(async () => await this.ReadTouchModesDataAsync(), out data);
        public Task<AcknowledgeEvent<TouchModesData>> ReadTouchModesDataAsync() => this.ReadTouchModesDataAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<TouchModesData>> ReadTouchModesDataAsync(CancellationToken token) => this.ReadTouchModesDataAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<TouchModesData>> ReadTouchModesDataAsync(int milliSecondsTimeout) => this.ReadTouchModesDataAsync(milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent<TouchModesData>> ReadTouchModesDataAsync(int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Holds TransformMode, M11 to M33, a gain and offset per axis, ScreenOrientation and
        /// MacTransformEnable. GetTransformAsync, SetTransformAsync and four single-field helpers
        /// all read the whole block through this call.
        /// </summary>
        public AcknowledgeState ReadTouchTransformData(out TouchTransformData data) => this.GetSynchronousValue(async () => await this.ReadTouchTransformDataAsync(), out data);
        public Task<AcknowledgeEvent<TouchTransformData>> ReadTouchTransformDataAsync() => this.ReadTouchTransformDataAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<TouchTransformData>> ReadTouchTransformDataAsync(CancellationToken token) => this.ReadTouchTransformDataAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<TouchTransformData>> ReadTouchTransformDataAsync(int milliSecondsTimeout) => this.ReadTouchTransformDataAsync(milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent<TouchTransformData>> ReadTouchTransformDataAsync(int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// The id is passed unchanged to the full form. The reply is a list, so data is a
        /// List&lt;VirtualButtonData&gt; rather than one record.
        /// </summary>
        public AcknowledgeState ReadVirtualButtonData(byte id, out List<VirtualButtonData> data) => this.GetSynchronousValue(async () => await this.ReadVirtualButtonDataAsync(id), out data);
        public Task<AcknowledgeEvent<List<VirtualButtonData>>> ReadVirtualButtonDataAsync(byte id) => this.ReadVirtualButtonDataAsync(id, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<List<VirtualButtonData>>> ReadVirtualButtonDataAsync(byte id, CancellationToken token) => this.ReadVirtualButtonDataAsync(id, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<List<VirtualButtonData>>> ReadVirtualButtonDataAsync(byte id, int milliSecondsTimeout) => this.ReadVirtualButtonDataAsync(id, milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent<List<VirtualButtonData>>> ReadVirtualButtonDataAsync(byte id, int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// The water report block backs WaterRejectAmount, WaterRejectMode and the two water shadow
        /// area limits below.
        /// </summary>
        public AcknowledgeState ReadWaterReportData(out WaterReportData data) => this.GetSynchronousValue(async () => await this.ReadWaterReportDataAsync(), out data);
        public Task<AcknowledgeEvent<WaterReportData>> ReadWaterReportDataAsync() => this.ReadWaterReportDataAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<WaterReportData>> ReadWaterReportDataAsync(CancellationToken token) => this.ReadWaterReportDataAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<WaterReportData>> ReadWaterReportDataAsync(int milliSecondsTimeout) => this.ReadWaterReportDataAsync(milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent<WaterReportData>> ReadWaterReportDataAsync(int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// The pass-through block is read and written only as a whole; no helper here changes
        /// single fields of it.
        /// </summary>
        public AcknowledgeState ReadComPassThroughData(out ComPassThroughData data) => this.GetSynchronousValue(async () => await this.ReadComPassThroughDataAsync(), out data);
        public Task<AcknowledgeEvent<ComPassThroughData>> ReadComPassThroughDataAsync() => this.ReadComPassThroughDataAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<ComPassThroughData>> ReadComPassThroughDataAsync(CancellationToken token) => this.ReadComPassThroughDataAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<ComPassThroughData>> ReadComPassThroughDataAsync(int milliSecondsTimeout) => this.ReadComPassThroughDataAsync(milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent<ComPassThroughData>> ReadComPassThroughDataAsync(int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Blocking read of DebugLedData. WriteToggleDebugLED sends a DebugLedData back as a
        /// separate call.
        /// </summary>
        public AcknowledgeState ReadToggleDebugLED(out DebugLedData data) => this.GetSynchronousValue(async () => await this.ReadToggleDebugLEDAsync(), out data);
        public Task<AcknowledgeEvent<DebugLedData>> ReadToggleDebugLEDAsync() => this.ReadToggleDebugLEDAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<DebugLedData>> ReadToggleDebugLEDAsync(CancellationToken token) => this.ReadToggleDebugLEDAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<DebugLedData>> ReadToggleDebugLEDAsync(int milliSecondsTimeout) => this.ReadToggleDebugLEDAsync(milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent<DebugLedData>> ReadToggleDebugLEDAsync(int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Blocking form of a command with no payload. Only the acknowledgement state comes back,
        /// and no block is read first.
        /// </summary>
        public AcknowledgeState Reboot() => this.SetSynchronousValue(async () => await this.RebootAsync());
        public Task<AcknowledgeEvent> RebootAsync() => this.RebootAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> RebootAsync(CancellationToken token) => this.RebootAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> RebootAsync(int milliSecondsTimeout) => this.RebootAsync(milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent> RebootAsync(int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// The result has the same DeviceConfiguration type that DeviceConfigurationObservable
        /// carries.
        /// </summary>
        public AcknowledgeState RequestSetupData(out DeviceConfiguration data) => this.GetSynchronousValue(async () => await this.RequestSetupDataAsync(), out data);
        public Task<AcknowledgeEvent<DeviceConfiguration>> RequestSetupDataAsync() => this.RequestSetupDataAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<DeviceConfiguration>> RequestSetupDataAsync(CancellationToken token) => this.RequestSetupDataAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<DeviceConfiguration>> RequestSetupDataAsync(int milliSecondsTimeout) => this.RequestSetupDataAsync(milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent<DeviceConfiguration>> RequestSetupDataAsync(int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Unlike the calibration setters, this command does not read the calibration block before
        /// sending; only the acknowledgement state is returned.
        /// </summary>
        public AcknowledgeState ResetCalibration() => this.SetSynchronousValue(async () => await this.ResetCalibrationAsync());
        public Task<AcknowledgeEvent> ResetCalibrationAsync() => this.ResetCalibrationAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> ResetCalibrationAsync(CancellationToken token) => this.ResetCalibrationAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> ResetCalibrationAsync(int milliSecondsTimeout) => this.ResetCalibrationAsync(milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent> ResetCalibrationAsync(int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Writes the pass-through block exactly as given. Nothing is read first, so every field
        /// comes from the caller.
        /// </summary>
        public AcknowledgeState WriteComPassThroughData(ComPassThroughData data) => this.SetSynchronousValue(async () => await this.WriteComPassThroughDataAsync(data));
        public Task<AcknowledgeEvent> WriteComPassThroughDataAsync(ComPassThroughData data) => this.WriteComPassThroughDataAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> WriteComPassThroughDataAsync(ComPassThroughData data, CancellationToken token) => this.WriteComPassThroughDataAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> WriteComPassThroughDataAsync(ComPassThroughData data, int milliSecondsTimeout) => this.WriteComPassThroughDataAsync(data, milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent> WriteComPassThroughDataAsync(ComPassThroughData data, int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Writes the DebugLedData as given, without reading the current LED state first.
        /// </summary>
        public AcknowledgeState WriteToggleDebugLED(DebugLedData data) => this.SetSynchronousValue(async () => await this.WriteToggleDebugLEDAsync(data));
        public Task<AcknowledgeEvent> WriteToggleDebugLEDAsync(DebugLedData data) => this.WriteToggleDebugLEDAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> WriteToggleDebugLEDAsync(DebugLedData data, CancellationToken token) => this.WriteToggleDebugLEDAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> WriteToggleDebugLEDAsync(DebugLedData data, int milliSecondsTimeout) => this.WriteToggleDebugLEDAsync(data, milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent> WriteToggleDebugLEDAsync(DebugLedData data, int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Writes the auxiliary port block as passed. Fields the caller leaves unset are written as
        /// they are, since no read fills them in.
        /// </summary>
        public AcknowledgeState WriteAuxiliaryPortData(AuxiliaryPortData data) => this.SetSynchronousValue(async () => await this.WriteAuxiliaryPortDataAsync(data));
        public Task<AcknowledgeEvent> WriteAuxiliaryPortDataAsync(AuxiliaryPortData data) => this.WriteAuxiliaryPortDataAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> WriteAuxiliaryPortDataAsync(AuxiliaryPortData data, CancellationToken token) => this.WriteAuxiliaryPortDataAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> WriteAuxiliaryPortDataAsync(AuxiliaryPortData data, int milliSecondsTimeout) => this.WriteAuxiliaryPortDataAsync(data, milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent> WriteAuxiliaryPortDataAsync(AuxiliaryPortData data, int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Writes the whole calibration block as passed. The single-field setters build this block
        /// from a fresh read. A caller writing directly must supply every field, not just the one
        /// to change, or the others are sent with whatever values the object holds.
        /// </summary>
        public AcknowledgeState WriteCalibrationData(CalibrationData data) => this.SetSynchronousValue(async () => await this.WriteCalibrationDataAsync(data));
        public Task<AcknowledgeEvent> WriteCalibrationDataAsync(CalibrationData data) => this.WriteCalibrationDataAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> WriteCalibrationDataAsync(CalibrationData data, CancellationToken token) => this.WriteCalibrationDataAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> WriteCalibrationDataAsync(CalibrationData data, int milliSecondsTimeout) => this.WriteCalibrationDataAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Derived types implement the transfer. The single-field setters pass it the very object
        /// they got back from ReadCalibrationDataAsync, after changing one field.
        /// </summary>
        public abstract Task<AcknowledgeEvent> WriteCalibrationDataAsync(CalibrationData data, int milliSecondsTimeout, CancellationToken token);
        public abstract Task<AcknowledgeEvent> WritePowerModeDataAsync(PowerModeData data, int milliSecondsTimeout, CancellationToken token);
        public abstract Task<AcknowledgeEvent> WriteRegionsMaskDataAsync(RegionsMaskData data, int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Whole-block write of the serial number. SetSerialNumberAsync builds a fresh
        /// SerialNumberData and ends here.
        /// </summary>
        public AcknowledgeState WriteSerialNumberData(SerialNumberData data) => this.SetSynchronousValue(async () => await this.WriteSerialNumberDataAsync(data));
        public Task<AcknowledgeEvent> WriteSerialNumberDataAsync(SerialNumberData data) => this.WriteSerialNumberDataAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> WriteSerialNumberDataAsync(SerialNumberData data, CancellationToken token) => this.WriteSerialNumberDataAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> WriteSerialNumberDataAsync(SerialNumberData data, int milliSecondsTimeout) => this.WriteSerialNumberDataAsync(data, milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent> WriteSerialNumberDataAsync(SerialNumberData data, int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Whole-block write of the stylus shadow limits. For example, passing a block whose eraser
        /// limits are zero writes zero to the device, because nothing here reads the current
        /// values.
        /// </summary>
        public AcknowledgeState WriteStylusShadowsData(StylusShadowsData data) => this.SetSynchronousValue(async () => await this.WriteStylusShadowsDataAsync(data));
        public Task<AcknowledgeEvent> WriteStylusShadowsDataAsync(StylusShadowsData data) => this.WriteStylusShadowsDataAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> WriteStylusShadowsDataAsync(StylusShadowsData data, CancellationToken token) => this.WriteStylusShadowsDataAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> WriteStylusShadowsDataAsync(StylusShadowsData data, int milliSecondsTimeout) => this.WriteStylusShadowsDataAsync(data, milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent> WriteStylusShadowsDataAsync(StylusShadowsData data, int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Whole-block write of the touch modes block. The twelve touch-mode setters call the full
        /// form with the block they just read.
        /// </summary>
        public AcknowledgeState WriteTouchModesData(TouchModesData data) => this.SetSynchronousValue(async () => await this.WriteTouchModesDataAsync(data));
        public Task<AcknowledgeEvent> WriteTouchModesDataAsync(TouchModesData data) => this.WriteTouchModesDataAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> WriteTouchModesDataAsync(TouchModesData data, CancellationToken token) => this.WriteTouchModesDataAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> WriteTouchModesDataAsync(TouchModesData data, int milliSecondsTimeout) => this.WriteTouchModesDataAsync(data, milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent> WriteTouchModesDataAsync(TouchModesData data, int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Whole-block write of the transform block, used by SetTransformAsync,
        /// SetTransformModeAsync, SetScreenOrientationAsync and SetMacTransformEnableAsync.
        /// </summary>
        public AcknowledgeState WriteTouchTransformData(TouchTransformData data) => this.SetSynchronousValue(async () => await this.WriteTouchTransformDataAsync(data));
        public Task<AcknowledgeEvent> WriteTouchTransformDataAsync(TouchTransformData data) => this.WriteTouchTransformDataAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> WriteTouchTransformDataAsync(TouchTransformData data, CancellationToken token) => this.WriteTouchTransformDataAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> WriteTouchTransformDataAsync(TouchTransformData data, int milliSecondsTimeout) => this.WriteTouchTransformDataAsync(data, milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent> WriteTouchTransformDataAsync(TouchTransformData data, int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Writes the list as given; nothing is read first, so the list passed is what the device
        /// receives.
        /// </summary>
        public AcknowledgeState WriteVirtualButtonData(List<VirtualButtonData> data) => this.SetSynchronousValue(async () => await this.WriteVirtualButtonDataAsync(data));
        public Task<AcknowledgeEvent> WriteVirtualButtonDataAsync(List<VirtualButtonData> data) => this.WriteVirtualButtonDataAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> WriteVirtualButtonDataAsync(List<VirtualButtonData> data, CancellationToken token) => this.WriteVirtualButtonDataAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> WriteVirtualButtonDataAsync(List<VirtualButtonData> data, int milliSecondsTimeout) => this.WriteVirtualButtonDataAsync(data, milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent> WriteVirtualButtonDataAsync(List<VirtualButtonData> data, int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Whole-block write of the water report settings. The four water setters call its full
        /// form after a fresh read.
        /// </summary>
        public AcknowledgeState WriteWaterReportData(WaterReportData data) => this.SetSynchronousValue(async () => await this.WriteWaterReportDataAsync(data));
        public Task<AcknowledgeEvent> WriteWaterReportDataAsync(WaterReportData data) => this.WriteWaterReportDataAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> WriteWaterReportDataAsync(WaterReportData data, CancellationToken token) => this.WriteWaterReportDataAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> WriteWaterReportDataAsync(WaterReportData data, int milliSecondsTimeout) => this.WriteWaterReportDataAsync(data, milliSecondsTimeout, CancellationToken.None);
        public abstract Task<AcknowledgeEvent> WriteWaterReportDataAsync(WaterReportData data, int milliSecondsTimeout, CancellationToken token);
        /// <summary>
        /// Blocking getter for one calibration byte. The Async form also exposes the read's
        /// Retries, which this form drops.
        /// </summary>
        public AcknowledgeState GetCalibrationPeriod(out byte data) => this.GetSynchronousValue(async () => await this.GetCalibrationPeriodAsync(), out data);
        public Task<AcknowledgeEvent<byte>> GetCalibrationPeriodAsync() => this.GetCalibrationPeriodAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<byte>> GetCalibrationPeriodAsync(CancellationToken token) => this.GetCalibrationPeriodAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<byte>> GetCalibrationPeriodAsync(int milliSecondsTimeout) => this.GetCalibrationPeriodAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads the whole calibration block and, on success, copies only CalibrationPeriod into a
        /// new event that reuses the read's Id, State and Retries. For example, a read that
        /// succeeded after one retry yields an event with Retries 1 and the period value.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetCalibrationPeriodAsync(int milliSecondsTimeout, CancellationToken token)
        {
            // The caller's timeout and token go to the block read unchanged, so this getter waits
            // no longer than one block read.
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.CalibrationPeriod);
            }

            // The failure path keeps the read's Id, State and Retries, so the caller sees exactly
            // why the block read failed, with no value attached.
            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetCompilerOptions(out CompilerState data) => this.GetSynchronousValue(async () => await this.GetCompilerOptionsAsync(), out data);
        public Task<AcknowledgeEvent<CompilerState>> GetCompilerOptionsAsync() => this.GetCompilerOptionsAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<CompilerState>> GetCompilerOptionsAsync(CancellationToken token) => this.GetCompilerOptionsAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<CompilerState>> GetCompilerOptionsAsync(int milliSecondsTimeout) => this.GetCompilerOptionsAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Takes CompilerOptions from the revision number block. GetRevisionNumberAsync reads the
        /// same block again, so fetching both values costs two round trips.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<CompilerState>> GetCompilerOptionsAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadRevisionNumberDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<CompilerState>(read.Id, read.State, read.Retries, read.Data.CompilerOptions);
            }

            return new AcknowledgeEvent<CompilerState>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetEraserShadowMaximumArea(out ushort data) => this.GetSynchronousValue(async () => await this.GetEraserShadowMaximumAreaAsync(), out data);
        public Task<AcknowledgeEvent<ushort>> GetEraserShadowMaximumAreaAsync() => this.GetEraserShadowMaximumAreaAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<ushort>> GetEraserShadowMaximumAreaAsync(CancellationToken token) => this.GetEraserShadowMaximumAreaAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<ushort>> GetEraserShadowMaximumAreaAsync(int milliSecondsTimeout) => this.GetEraserShadowMaximumAreaAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads the stylus shadows block and returns only EraserShadowMaximumArea. The paired
        /// minimum comes from a separate read, so the two values may come from different moments.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ushort>> GetEraserShadowMaximumAreaAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadStylusShadowsDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries, read.Data.EraserShadowMaximumArea);
            }

            return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetEraserShadowMinimumArea(out ushort data) => this.GetSynchronousValue(async () => await this.GetEraserShadowMinimumAreaAsync(), out data);
        public Task<AcknowledgeEvent<ushort>> GetEraserShadowMinimumAreaAsync() => this.GetEraserShadowMinimumAreaAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<ushort>> GetEraserShadowMinimumAreaAsync(CancellationToken token) => this.GetEraserShadowMinimumAreaAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<ushort>> GetEraserShadowMinimumAreaAsync(int milliSecondsTimeout) => this.GetEraserShadowMinimumAreaAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads the same stylus shadows block again for EraserShadowMinimumArea. To compare it
        /// with the maximum from one snapshot, read the block once with ReadStylusShadowsDataAsync.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ushort>> GetEraserShadowMinimumAreaAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadStylusShadowsDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries, read.Data.EraserShadowMinimumArea);
            }

            return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetFilterDepth(out byte data) => this.GetSynchronousValue(async () => await this.GetFilterDepthAsync(), out data);
        public Task<AcknowledgeEvent<byte>> GetFilterDepthAsync() => this.GetFilterDepthAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<byte>> GetFilterDepthAsync(CancellationToken token) => this.GetFilterDepthAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<byte>> GetFilterDepthAsync(int milliSecondsTimeout) => this.GetFilterDepthAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads the calibration block for FilterDepth. Reading FilterDepth and then FilterSize
        /// takes two separate block reads.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetFilterDepthAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.FilterDepth);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetFilterSize(out byte data) => this.GetSynchronousValue(async () => await this.GetFilterSizeAsync(), out data);
        public Task<AcknowledgeEvent<byte>> GetFilterSizeAsync() => this.GetFilterSizeAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<byte>> GetFilterSizeAsync(CancellationToken token) => this.GetFilterSizeAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<byte>> GetFilterSizeAsync(int milliSecondsTimeout) => this.GetFilterSizeAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads FilterSize from the calibration block, one full block read per call like the other
        /// calibration getters.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetFilterSizeAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.FilterSize);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetHoverThreshold(out byte data) => this.GetSynchronousValue(async () => await this.GetHoverThresholdAsync(), out data);
        public Task<AcknowledgeEvent<byte>> GetHoverThresholdAsync() => this.GetHoverThresholdAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<byte>> GetHoverThresholdAsync(CancellationToken token) => this.GetHoverThresholdAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<byte>> GetHoverThresholdAsync(int milliSecondsTimeout) => this.GetHoverThresholdAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads the touch modes block and returns HoverThreshold. On failure the event carries the
        /// read's State with no value.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetHoverThresholdAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.HoverThreshold);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetIRFrequency(out byte data) => this.GetSynchronousValue(async () => await this.GetIRFrequencyAsync(), out data);
        public Task<AcknowledgeEvent<byte>> GetIRFrequencyAsync() => this.GetIRFrequencyAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<byte>> GetIRFrequencyAsync(CancellationToken token) => this.GetIRFrequencyAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<byte>> GetIRFrequencyAsync(int milliSecondsTimeout) => this.GetIRFrequencyAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads IRFrequency from the calibration block. The byte is returned as stored, with no
        /// conversion here.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetIRFrequencyAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.IRFrequency);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetMacTransformEnable(out bool data) => this.GetSynchronousValue(async () => await this.GetMacTransformEnableAsync(), out data);
        public Task<AcknowledgeEvent<bool>> GetMacTransformEnableAsync() => this.GetMacTransformEnableAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<bool>> GetMacTransformEnableAsync(CancellationToken token) => this.GetMacTransformEnableAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<bool>> GetMacTransformEnableAsync(int milliSecondsTimeout) => this.GetMacTransformEnableAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads MacTransformEnable from the transform block. It is independent of TransformMode
        /// and survives SetTransformAsync unchanged.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<bool>> GetMacTransformEnableAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchTransformDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries, read.Data.MacTransformEnable);
            }

            return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetMaximumShadow(out byte data) => this.GetSynchronousValue(async () => await this.GetMaximumShadowAsync(), out data);
        public Task<AcknowledgeEvent<byte>> GetMaximumShadowAsync() => this.GetMaximumShadowAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<byte>> GetMaximumShadowAsync(CancellationToken token) => this.GetMaximumShadowAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<byte>> GetMaximumShadowAsync(int milliSecondsTimeout) => this.GetMaximumShadowAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads MaximumShadow from the calibration block; MinimumShadow needs its own read below.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetMaximumShadowAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.MaximumShadow);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetMinimumShadow(out byte data) => this.GetSynchronousValue(async () => await this.GetMinimumShadowAsync(), out data);
        public Task<AcknowledgeEvent<byte>> GetMinimumShadowAsync() => this.GetMinimumShadowAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<byte>> GetMinimumShadowAsync(CancellationToken token) => this.GetMinimumShadowAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<byte>> GetMinimumShadowAsync(int milliSecondsTimeout) => this.GetMinimumShadowAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads MinimumShadow from the calibration block. Nothing here checks it against
        /// MaximumShadow.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetMinimumShadowAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.MinimumShadow);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetMouseDataEnable(out bool data) => this.GetSynchronousValue(async () => await this.GetMouseDataEnableAsync(), out data);
        public Task<AcknowledgeEvent<bool>> GetMouseDataEnableAsync() => this.GetMouseDataEnableAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<bool>> GetMouseDataEnableAsync(CancellationToken token) => this.GetMouseDataEnableAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<bool>> GetMouseDataEnableAsync(int milliSecondsTimeout) => this.GetMouseDataEnableAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads MouseDataEnable from the touch modes block, one full read per call.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<bool>> GetMouseDataEnableAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries, read.Data.MouseDataEnable);
            }

            return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetMouseDeadband(out byte data) => this.GetSynchronousValue(async () => await this.GetMouseDeadbandAsync(), out data);
        public Task<AcknowledgeEvent<byte>> GetMouseDeadbandAsync() => this.GetMouseDeadbandAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<byte>> GetMouseDeadbandAsync(CancellationToken token) => this.GetMouseDeadbandAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<byte>> GetMouseDeadbandAsync(int milliSecondsTimeout) => this.GetMouseDeadbandAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads the touch modes block and returns MouseDeadband narrowed to byte.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetMouseDeadbandAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                // The explicit cast narrows MouseDeadband to the byte this API returns. In the
                // default unchecked context a stored value above 255 keeps only its low eight
                // bits, so 300 would come out as 44.
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, (byte)read.Data.MouseDeadband);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetMouseMode(out MouseMode data) => this.GetSynchronousValue(async () => await this.GetMouseModeAsync(), out data);
        public Task<AcknowledgeEvent<MouseMode>> GetMouseModeAsync() => this.GetMouseModeAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<MouseMode>> GetMouseModeAsync(CancellationToken token) => this.GetMouseModeAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<MouseMode>> GetMouseModeAsync(int milliSecondsTimeout) => this.GetMouseModeAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Returns the touch modes block's MouseMode enum as stored. Values outside the declared
        /// enum members pass through the cast-free copy unchanged.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<MouseMode>> GetMouseModeAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<MouseMode>(read.Id, read.State, read.Retries, read.Data.MouseMode);
            }

            return new AcknowledgeEvent<MouseMode>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetMouseMoveTrackModeEnable(out bool data) => this.GetSynchronousValue(async () => await this.GetMouseMoveTrackModeEnableAsync(), out data);
        public Task<AcknowledgeEvent<bool>> GetMouseMoveTrackModeEnableAsync() => this.GetMouseMoveTrackModeEnableAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<bool>> GetMouseMoveTrackModeEnableAsync(CancellationToken token) => this.GetMouseMoveTrackModeEnableAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<bool>> GetMouseMoveTrackModeEnableAsync(int milliSecondsTimeout) => this.GetMouseMoveTrackModeEnableAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads MouseMoveTrackModeEnable from the touch modes block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<bool>> GetMouseMoveTrackModeEnableAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries, read.Data.MouseMoveTrackModeEnable);
            }

            return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetMousePipeEnable(out bool data) => this.GetSynchronousValue(async () => await this.GetMousePipeEnableAsync(), out data);
        public Task<AcknowledgeEvent<bool>> GetMousePipeEnableAsync() => this.GetMousePipeEnableAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<bool>> GetMousePipeEnableAsync(CancellationToken token) => this.GetMousePipeEnableAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<bool>> GetMousePipeEnableAsync(int milliSecondsTimeout) => this.GetMousePipeEnableAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads MousePipeEnable from the touch modes block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<bool>> GetMousePipeEnableAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries, read.Data.MousePipeEnable);
            }

            return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetMouseRightClickEnable(out bool data) => this.GetSynchronousValue(async () => await this.GetMouseRightClickEnableAsync(), out data);
        public Task<AcknowledgeEvent<bool>> GetMouseRightClickEnableAsync() => this.GetMouseRightClickEnableAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<bool>> GetMouseRightClickEnableAsync(CancellationToken token) => this.GetMouseRightClickEnableAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<bool>> GetMouseRightClickEnableAsync(int milliSecondsTimeout) => this.GetMouseRightClickEnableAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads MouseRightClickEnable from the touch modes block. The related sensitivity comes
        /// from a separate read below.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<bool>> GetMouseRightClickEnableAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries, read.Data.MouseRightClickEnable);
            }

            return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetMouseRightClickSensitivity(out byte data) => this.GetSynchronousValue(async () => await this.GetMouseRightClickSensitivityAsync(), out data);
        public Task<AcknowledgeEvent<byte>> GetMouseRightClickSensitivityAsync() => this.GetMouseRightClickSensitivityAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<byte>> GetMouseRightClickSensitivityAsync(CancellationToken token) => this.GetMouseRightClickSensitivityAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<byte>> GetMouseRightClickSensitivityAsync(int milliSecondsTimeout) => this.GetMouseRightClickSensitivityAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads MouseRightClickSensitivity from the touch modes block, one full read per call.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetMouseRightClickSensitivityAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.MouseRightClickSensitivity);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetNewTouchDelay(out byte data) => this.GetSynchronousValue(async () => await this.GetNewTouchDelayAsync(), out data);
        public Task<AcknowledgeEvent<byte>> GetNewTouchDelayAsync() => this.GetNewTouchDelayAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<byte>> GetNewTouchDelayAsync(CancellationToken token) => this.GetNewTouchDelayAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<byte>> GetNewTouchDelayAsync(int milliSecondsTimeout) => this.GetNewTouchDelayAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads NewTouchDelay from the calibration block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetNewTouchDelayAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.NewTouchDelay);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetRecoverySpeed(out byte data) => this.GetSynchronousValue(async () => await this.GetRecoverySpeedAsync(), out data);
        public Task<AcknowledgeEvent<byte>> GetRecoverySpeedAsync() => this.GetRecoverySpeedAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<byte>> GetRecoverySpeedAsync(CancellationToken token) => this.GetRecoverySpeedAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<byte>> GetRecoverySpeedAsync(int milliSecondsTimeout) => this.GetRecoverySpeedAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads RecoverySpeed from the calibration block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetRecoverySpeedAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.RecoverySpeed);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetRevisionNumber(out string data) => this.GetSynchronousValue(async () => await this.GetRevisionNumberAsync(), out data);
        public Task<AcknowledgeEvent<string>> GetRevisionNumberAsync() => this.GetRevisionNumberAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<string>> GetRevisionNumberAsync(CancellationToken token) => this.GetRevisionNumberAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<string>> GetRevisionNumberAsync(int milliSecondsTimeout) => this.GetRevisionNumberAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads the revision number block and converts the whole record to text.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<string>> GetRevisionNumberAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadRevisionNumberDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                // The text is whatever RevisionNumberData.ToString produces, so any code parsing
                // it depends on that format rather than on fields of the record.
                return new AcknowledgeEvent<string>(read.Id, read.State, read.Retries, read.Data.ToString());
            }

            return new AcknowledgeEvent<string>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetScreenOrientation(out ScreenOrientation data) => this.GetSynchronousValue(async () => await this.GetScreenOrientationAsync(), out data);
        public Task<AcknowledgeEvent<ScreenOrientation>> GetScreenOrientationAsync() => this.GetScreenOrientationAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<ScreenOrientation>> GetScreenOrientationAsync(CancellationToken token) => this.GetScreenOrientationAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<ScreenOrientation>> GetScreenOrientationAsync(int milliSecondsTimeout) => this.GetScreenOrientationAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads ScreenOrientation from the transform block. SetTransformAsync leaves this value as
        /// it was.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ScreenOrientation>> GetScreenOrientationAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchTransformDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<ScreenOrientation>(read.Id, read.State, read.Retries, read.Data.ScreenOrientation);
            }

            return new AcknowledgeEvent<ScreenOrientation>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetSeparationThreshold(out byte data) => this.GetSynchronousValue(async () => await this.GetSeparationThresholdAsync(), out data);
        public Task<AcknowledgeEvent<byte>> GetSeparationThresholdAsync() => this.GetSeparationThresholdAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<byte>> GetSeparationThresholdAsync(CancellationToken token) => this.GetSeparationThresholdAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<byte>> GetSeparationThresholdAsync(int milliSecondsTimeout) => this.GetSeparationThresholdAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads SeparationThreshold from the calibration block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetSeparationThresholdAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.SeparationThreshold);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetSerialNumber(out string data) => this.GetSynchronousValue(async () => await this.GetSerialNumberAsync(), out data);
        public Task<AcknowledgeEvent<string>> GetSerialNumberAsync() => this.GetSerialNumberAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<string>> GetSerialNumberAsync(CancellationToken token) => this.GetSerialNumberAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<string>> GetSerialNumberAsync(int milliSecondsTimeout) => this.GetSerialNumberAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads the serial number block and returns its SerialNumber string. The Serial property
        /// is not updated by this call.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<string>> GetSerialNumberAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadSerialNumberDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<string>(read.Id, read.State, read.Retries, read.Data.SerialNumber);
            }

            return new AcknowledgeEvent<string>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetShadowSenseTouchDataEnable(out bool data) => this.GetSynchronousValue(async () => await this.GetShadowSenseTouchDataEnableAsync(), out data);
        public Task<AcknowledgeEvent<bool>> GetShadowSenseTouchDataEnableAsync() => this.GetShadowSenseTouchDataEnableAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<bool>> GetShadowSenseTouchDataEnableAsync(CancellationToken token) => this.GetShadowSenseTouchDataEnableAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<bool>> GetShadowSenseTouchDataEnableAsync(int milliSecondsTimeout) => this.GetShadowSenseTouchDataEnableAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads ShadowSenseTouchDataEnable from the touch modes block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<bool>> GetShadowSenseTouchDataEnableAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries, read.Data.ShadowSenseTouchDataEnable);
            }

            return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetShadowSenseTouchPipeEnable(out bool data) => this.GetSynchronousValue(async () => await this.GetShadowSenseTouchPipeEnableAsync(), out data);
        public Task<AcknowledgeEvent<bool>> GetShadowSenseTouchPipeEnableAsync() => this.GetShadowSenseTouchPipeEnableAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<bool>> GetShadowSenseTouchPipeEnableAsync(CancellationToken token) => this.GetShadowSenseTouchPipeEnableAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<bool>> GetShadowSenseTouchPipeEnableAsync(int milliSecondsTimeout) => this.GetShadowSenseTouchPipeEnableAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads ShadowSenseTouchPipeEnable from the touch modes block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<bool>> GetShadowSenseTouchPipeEnableAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries, read.Data.ShadowSenseTouchPipeEnable);
            }

            return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetStylusPalmRejectionRadius(out ushort data) => this.GetSynchronousValue(async () => await this.GetStylusPalmRejectionRadiusAsync(), out data);
        public Task<AcknowledgeEvent<ushort>> GetStylusPalmRejectionRadiusAsync() => this.GetStylusPalmRejectionRadiusAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<ushort>> GetStylusPalmRejectionRadiusAsync(CancellationToken token) => this.GetStylusPalmRejectionRadiusAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<ushort>> GetStylusPalmRejectionRadiusAsync(int milliSecondsTimeout) => this.GetStylusPalmRejectionRadiusAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Goes through ReadStylusDataAsync, not the stylus shadows block.
        /// StylusPalmRejectionRadius, StylusUpThreshold and StylusMinimumArea share that block,
        /// while the shadow area limits live in StylusShadowsData.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ushort>> GetStylusPalmRejectionRadiusAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadStylusDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries, read.Data.StylusPalmRejectionRadius);
            }

            return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetStylusShadowMaximumArea(out ushort data) => this.GetSynchronousValue(async () => await this.GetStylusShadowMaximumAreaAsync(), out data);
        public Task<AcknowledgeEvent<ushort>> GetStylusShadowMaximumAreaAsync() => this.GetStylusShadowMaximumAreaAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<ushort>> GetStylusShadowMaximumAreaAsync(CancellationToken token) => this.GetStylusShadowMaximumAreaAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<ushort>> GetStylusShadowMaximumAreaAsync(int milliSecondsTimeout) => this.GetStylusShadowMaximumAreaAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads StylusShadowMaximumArea from the stylus shadows block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ushort>> GetStylusShadowMaximumAreaAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadStylusShadowsDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries, read.Data.StylusShadowMaximumArea);
            }

            return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetStylusShadowMinimumArea(out ushort data) => this.GetSynchronousValue(async () => await this.GetStylusShadowMinimumAreaAsync(), out data);
        public Task<AcknowledgeEvent<ushort>> GetStylusShadowMinimumAreaAsync() => this.GetStylusShadowMinimumAreaAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<ushort>> GetStylusShadowMinimumAreaAsync(CancellationToken token) => this.GetStylusShadowMinimumAreaAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<ushort>> GetStylusShadowMinimumAreaAsync(int milliSecondsTimeout) => this.GetStylusShadowMinimumAreaAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads StylusShadowMinimumArea from the stylus shadows block; no ordering against the
        /// maximum is checked here.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ushort>> GetStylusShadowMinimumAreaAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadStylusShadowsDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries, read.Data.StylusShadowMinimumArea);
            }

            return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetStylusUpThreshold(out byte data) => this.GetSynchronousValue(async () => await this.GetStylusUpThresholdAsync(), out data);
        public Task<AcknowledgeEvent<byte>> GetStylusUpThresholdAsync() => this.GetStylusUpThresholdAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<byte>> GetStylusUpThresholdAsync(CancellationToken token) => this.GetStylusUpThresholdAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<byte>> GetStylusUpThresholdAsync(int milliSecondsTimeout) => this.GetStylusUpThresholdAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads StylusUpThreshold through ReadStylusDataAsync, the same block as the palm
        /// rejection radius.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetStylusUpThresholdAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadStylusDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.StylusUpThreshold);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }
        /// <summary>
        /// Returns the transform as object. The caller must type-test the out value for
        /// DeviceSettingsMatrix3D or AltTransform after checking the state.
        /// </summary>
        public AcknowledgeState GetTransform(out object data) => this.GetSynchronousValue(async () => await this.GetTransformAsync(), out data);
        public Task<AcknowledgeEvent<object>> GetTransformAsync() => this.GetTransformAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<object>> GetTransformAsync(CancellationToken token) => this.GetTransformAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<object>> GetTransformAsync(int milliSecondsTimeout) => this.GetTransformAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Gives a DeviceSettingsMatrix3D in matrix mode and an AltTransform (gain and offset) in
        /// gain/offset mode.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<object>> GetTransformAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchTransformDataAsync(milliSecondsTimeout, token);
            // On failure no transform object is built, and the event carries only the read's Id,
            // State and Retries.
            if (read.Failed)
            {
                return new AcknowledgeEvent<object>(read.Id, read.State, read.Retries);
            }

            var d = read.Data;
            object transform;
            // TransformMode true selects the gain and offset pair, false selects the matrix. For
            // example, a block with TransformMode true yields an AltTransform whose GainX is
            // TouchPositionGainX, and the block's M11 to M33 are not returned even though the
            // device holds them.
            if (d.TransformMode)
            {
                transform = new AltTransform { GainX = d.TouchPositionGainX, OffsetX = d.TouchPositionOffsetX, GainY = d.TouchPositionGainY, OffsetY = d.TouchPositionOffsetY };
            }
            else
            {
                // All nine matrix cells are copied one to one, so the result mirrors the device
                // matrix row by row.
                transform = new DeviceSettingsMatrix3D { M11 = d.M11, M12 = d.M12, M13 = d.M13, M21 = d.M21, M22 = d.M22, M23 = d.M23, M31 = d.M31, M32 = d.M32, M33 = d.M33 };
            }

            // The read's Id, State and Retries are kept, with the built transform as the value.
            return new AcknowledgeEvent<object>(read.Id, read.State, read.Retries, transform);
        }
        public AcknowledgeState GetTransformMode(out bool data) => this.GetSynchronousValue(async () => await this.GetTransformModeAsync(), out data);
        public Task<AcknowledgeEvent<bool>> GetTransformModeAsync() => this.GetTransformModeAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<bool>> GetTransformModeAsync(CancellationToken token) => this.GetTransformModeAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<bool>> GetTransformModeAsync(int milliSecondsTimeout) => this.GetTransformModeAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads TransformMode alone from the transform block. GetTransformAsync reads the same
        /// block again to pick its object type.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<bool>> GetTransformModeAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchTransformDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries, read.Data.TransformMode);
            }

            return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetWaterRejectAmount(out byte data) => this.GetSynchronousValue(async () => await this.GetWaterRejectAmountAsync(), out data);
        public Task<AcknowledgeEvent<byte>> GetWaterRejectAmountAsync() => this.GetWaterRejectAmountAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<byte>> GetWaterRejectAmountAsync(CancellationToken token) => this.GetWaterRejectAmountAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<byte>> GetWaterRejectAmountAsync(int milliSecondsTimeout) => this.GetWaterRejectAmountAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads WaterRejectAmount from the water report block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<byte>> GetWaterRejectAmountAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadWaterReportDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries, read.Data.WaterRejectAmount);
            }

            return new AcknowledgeEvent<byte>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetWaterRejectMode(out WaterRejectMode data) => this.GetSynchronousValue(async () => await this.GetWaterRejectModeAsync(), out data);
        public Task<AcknowledgeEvent<WaterRejectMode>> GetWaterRejectModeAsync() => this.GetWaterRejectModeAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<WaterRejectMode>> GetWaterRejectModeAsync(CancellationToken token) => this.GetWaterRejectModeAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<WaterRejectMode>> GetWaterRejectModeAsync(int milliSecondsTimeout) => this.GetWaterRejectModeAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads WaterRejectMode from the water report block, returned as the stored enum.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<WaterRejectMode>> GetWaterRejectModeAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadWaterReportDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<WaterRejectMode>(read.Id, read.State, read.Retries, read.Data.WaterRejectMode);
            }

            return new AcknowledgeEvent<WaterRejectMode>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetWaterShadowMaximumArea(out ushort data) => this.GetSynchronousValue(async () => await this.GetWaterShadowMaximumAreaAsync(), out data);
        public Task<AcknowledgeEvent<ushort>> GetWaterShadowMaximumAreaAsync() => this.GetWaterShadowMaximumAreaAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<ushort>> GetWaterShadowMaximumAreaAsync(CancellationToken token) => this.GetWaterShadowMaximumAreaAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<ushort>> GetWaterShadowMaximumAreaAsync(int milliSecondsTimeout) => this.GetWaterShadowMaximumAreaAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads WaterShadowMaximumArea from the water report block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ushort>> GetWaterShadowMaximumAreaAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadWaterReportDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries, read.Data.WaterShadowMaximumArea);
            }

            return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetWaterShadowMinimumArea(out ushort data) => this.GetSynchronousValue(async () => await this.GetWaterShadowMinimumAreaAsync(), out data);
        public Task<AcknowledgeEvent<ushort>> GetWaterShadowMinimumAreaAsync() => this.GetWaterShadowMinimumAreaAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<ushort>> GetWaterShadowMinimumAreaAsync(CancellationToken token) => this.GetWaterShadowMinimumAreaAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<ushort>> GetWaterShadowMinimumAreaAsync(int milliSecondsTimeout) => this.GetWaterShadowMinimumAreaAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads WaterShadowMinimumArea from the water report block; the maximum needs its own
        /// read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<ushort>> GetWaterShadowMinimumAreaAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadWaterReportDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries, read.Data.WaterShadowMinimumArea);
            }

            return new AcknowledgeEvent<ushort>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetWindowsTouchDataEnable(out bool data) => this.GetSynchronousValue(async () => await this.GetWindowsTouchDataEnableAsync(), out data);
        public Task<AcknowledgeEvent<bool>> GetWindowsTouchDataEnableAsync() => this.GetWindowsTouchDataEnableAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<bool>> GetWindowsTouchDataEnableAsync(CancellationToken token) => this.GetWindowsTouchDataEnableAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<bool>> GetWindowsTouchDataEnableAsync(int milliSecondsTimeout) => this.GetWindowsTouchDataEnableAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads WindowsTouchDataEnable from the touch modes block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<bool>> GetWindowsTouchDataEnableAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries, read.Data.WindowsTouchDataEnable);
            }

            return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries);
        }
        public AcknowledgeState GetWindowsTouchPipeEnable(out bool data) => this.GetSynchronousValue(async () => await this.GetWindowsTouchPipeEnableAsync(), out data);
        public Task<AcknowledgeEvent<bool>> GetWindowsTouchPipeEnableAsync() => this.GetWindowsTouchPipeEnableAsync(this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent<bool>> GetWindowsTouchPipeEnableAsync(CancellationToken token) => this.GetWindowsTouchPipeEnableAsync(this.DefaultTimeout, token);
        public Task<AcknowledgeEvent<bool>> GetWindowsTouchPipeEnableAsync(int milliSecondsTimeout) => this.GetWindowsTouchPipeEnableAsync(milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Reads WindowsTouchPipeEnable from the touch modes block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent<bool>> GetWindowsTouchPipeEnableAsync(int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Successful)
            {
                return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries, read.Data.WindowsTouchPipeEnable);
            }

            return new AcknowledgeEvent<bool>(read.Id, read.State, read.Retries);
        }
        /// <summary>
        /// Blocking setter; only the final acknowledgement state comes back, either the failed
        /// read's or the write's.
        /// </summary>
        public AcknowledgeState SetCalibrationPeriod(byte data) => this.SetSynchronousValue(async () => await this.SetCalibrationPeriodAsync(data));
        public Task<AcknowledgeEvent> SetCalibrationPeriodAsync(byte data) => this.SetCalibrationPeriodAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetCalibrationPeriodAsync(byte data, CancellationToken token) => this.SetCalibrationPeriodAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetCalibrationPeriodAsync(byte data, int milliSecondsTimeout) => this.SetCalibrationPeriodAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Read-modify-write of the calibration block. For example, with CalibrationPeriod 5 and
        /// FilterDepth 3 on the device, SetCalibrationPeriodAsync(8) reads both, changes only the
        /// period to 8, and writes back FilterDepth 3 untouched. Two setters on the same block
        /// running at once can each write back a block read before the other's change, so await one
        /// before starting the next.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetCalibrationPeriodAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            // A failed read returns before any write, so the device is never sent a block built
            // from an incomplete reply.
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            // The block object returned by the read is changed in place and then handed straight
            // to the write.
            read.Data.CalibrationPeriod = data;
            // The same timeout and token go to the write. A token cancelled after the read
            // succeeded therefore reaches the write as well.
            var write = await this.WriteCalibrationDataAsync(read.Data, milliSecondsTimeout, token);
            // The result reflects the write only. The read's Retries are not added in, so Retries
            // counts write attempts alone.
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetEraserShadowMaximumArea(ushort data) => this.SetSynchronousValue(async () => await this.SetEraserShadowMaximumAreaAsync(data));
        public Task<AcknowledgeEvent> SetEraserShadowMaximumAreaAsync(ushort data) => this.SetEraserShadowMaximumAreaAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetEraserShadowMaximumAreaAsync(ushort data, CancellationToken token) => this.SetEraserShadowMaximumAreaAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetEraserShadowMaximumAreaAsync(ushort data, int milliSecondsTimeout) => this.SetEraserShadowMaximumAreaAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes only EraserShadowMaximumArea in the stylus shadows block. The value is sent as
        /// given, with no check against the current minimum.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetEraserShadowMaximumAreaAsync(ushort data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadStylusShadowsDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.EraserShadowMaximumArea = data;
            var write = await this.WriteStylusShadowsDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetEraserShadowMinimumArea(ushort data) => this.SetSynchronousValue(async () => await this.SetEraserShadowMinimumAreaAsync(data));
        public Task<AcknowledgeEvent> SetEraserShadowMinimumAreaAsync(ushort data) => this.SetEraserShadowMinimumAreaAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetEraserShadowMinimumAreaAsync(ushort data, CancellationToken token) => this.SetEraserShadowMinimumAreaAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetEraserShadowMinimumAreaAsync(ushort data, int milliSecondsTimeout) => this.SetEraserShadowMinimumAreaAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes only EraserShadowMinimumArea in the stylus shadows block. The other three area
        /// limits are written back as they were read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetEraserShadowMinimumAreaAsync(ushort data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadStylusShadowsDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.EraserShadowMinimumArea = data;
            var write = await this.WriteStylusShadowsDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetFilterDepth(byte data) => this.SetSynchronousValue(async () => await this.SetFilterDepthAsync(data));
        public Task<AcknowledgeEvent> SetFilterDepthAsync(byte data) => this.SetFilterDepthAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetFilterDepthAsync(byte data, CancellationToken token) => this.SetFilterDepthAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetFilterDepthAsync(byte data, int milliSecondsTimeout) => this.SetFilterDepthAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes FilterDepth in the calibration block and writes the block back. FilterSize and
        /// the other calibration fields keep the values just read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetFilterDepthAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.FilterDepth = data;
            var write = await this.WriteCalibrationDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetFilterSize(byte data) => this.SetSynchronousValue(async () => await this.SetFilterSizeAsync(data));
        public Task<AcknowledgeEvent> SetFilterSizeAsync(byte data) => this.SetFilterSizeAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetFilterSizeAsync(byte data, CancellationToken token) => this.SetFilterSizeAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetFilterSizeAsync(byte data, int milliSecondsTimeout) => this.SetFilterSizeAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes FilterSize in the calibration block. For example, setting it to 4 while
        /// FilterDepth is 2 writes a block holding 4 and 2.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetFilterSizeAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.FilterSize = data;
            var write = await this.WriteCalibrationDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetHoverThreshold(byte data) => this.SetSynchronousValue(async () => await this.SetHoverThresholdAsync(data));
        public Task<AcknowledgeEvent> SetHoverThresholdAsync(byte data) => this.SetHoverThresholdAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetHoverThresholdAsync(byte data, CancellationToken token) => this.SetHoverThresholdAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetHoverThresholdAsync(byte data, int milliSecondsTimeout) => this.SetHoverThresholdAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes HoverThreshold in the touch modes block. The other eleven touch-mode fields are
        /// written back as read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetHoverThresholdAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.HoverThreshold = data;
            var write = await this.WriteTouchModesDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetIRFrequency(byte data) => this.SetSynchronousValue(async () => await this.SetIRFrequencyAsync(data));
        public Task<AcknowledgeEvent> SetIRFrequencyAsync(byte data) => this.SetIRFrequencyAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetIRFrequencyAsync(byte data, CancellationToken token) => this.SetIRFrequencyAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetIRFrequencyAsync(byte data, int milliSecondsTimeout) => this.SetIRFrequencyAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes IRFrequency in the calibration block. The byte goes to the device as given, with
        /// no range check here.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetIRFrequencyAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.IRFrequency = data;
            var write = await this.WriteCalibrationDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetMacTransformEnable(bool data) => this.SetSynchronousValue(async () => await this.SetMacTransformEnableAsync(data));
        public Task<AcknowledgeEvent> SetMacTransformEnableAsync(bool data) => this.SetMacTransformEnableAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetMacTransformEnableAsync(bool data, CancellationToken token) => this.SetMacTransformEnableAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetMacTransformEnableAsync(bool data, int milliSecondsTimeout) => this.SetMacTransformEnableAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes MacTransformEnable in the transform block. The matrix, gains, TransformMode and
        /// orientation are written back unchanged.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetMacTransformEnableAsync(bool data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchTransformDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.MacTransformEnable = data;
            var write = await this.WriteTouchTransformDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetMaximumShadow(byte data) => this.SetSynchronousValue(async () => await this.SetMaximumShadowAsync(data));
        public Task<AcknowledgeEvent> SetMaximumShadowAsync(byte data) => this.SetMaximumShadowAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetMaximumShadowAsync(byte data, CancellationToken token) => this.SetMaximumShadowAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetMaximumShadowAsync(byte data, int milliSecondsTimeout) => this.SetMaximumShadowAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes MaximumShadow in the calibration block. No check keeps it at or above
        /// MinimumShadow.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetMaximumShadowAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.MaximumShadow = data;
            var write = await this.WriteCalibrationDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetMinimumShadow(byte data) => this.SetSynchronousValue(async () => await this.SetMinimumShadowAsync(data));
        public Task<AcknowledgeEvent> SetMinimumShadowAsync(byte data) => this.SetMinimumShadowAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetMinimumShadowAsync(byte data, CancellationToken token) => this.SetMinimumShadowAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetMinimumShadowAsync(byte data, int milliSecondsTimeout) => this.SetMinimumShadowAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes MinimumShadow in the calibration block; MaximumShadow is written back as read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetMinimumShadowAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.MinimumShadow = data;
            var write = await this.WriteCalibrationDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetMouseDataEnable(bool data) => this.SetSynchronousValue(async () => await this.SetMouseDataEnableAsync(data));
        public Task<AcknowledgeEvent> SetMouseDataEnableAsync(bool data) => this.SetMouseDataEnableAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetMouseDataEnableAsync(bool data, CancellationToken token) => this.SetMouseDataEnableAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetMouseDataEnableAsync(bool data, int milliSecondsTimeout) => this.SetMouseDataEnableAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes MouseDataEnable in the touch modes block, costing one read and one write.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetMouseDataEnableAsync(bool data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.MouseDataEnable = data;
            var write = await this.WriteTouchModesDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetMouseDeadband(byte data) => this.SetSynchronousValue(async () => await this.SetMouseDeadbandAsync(data));
        public Task<AcknowledgeEvent> SetMouseDeadbandAsync(byte data) => this.SetMouseDeadbandAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetMouseDeadbandAsync(byte data, CancellationToken token) => this.SetMouseDeadbandAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetMouseDeadbandAsync(byte data, int milliSecondsTimeout) => this.SetMouseDeadbandAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Writes the byte into MouseDeadband. GetMouseDeadbandAsync narrows the stored value back
        /// to byte, so a byte written here reads back as the same byte when the device keeps it.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetMouseDeadbandAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.MouseDeadband = data;
            var write = await this.WriteTouchModesDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetMouseMode(MouseMode data) => this.SetSynchronousValue(async () => await this.SetMouseModeAsync(data));
        public Task<AcknowledgeEvent> SetMouseModeAsync(MouseMode data) => this.SetMouseModeAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetMouseModeAsync(MouseMode data, CancellationToken token) => this.SetMouseModeAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetMouseModeAsync(MouseMode data, int milliSecondsTimeout) => this.SetMouseModeAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes MouseMode in the touch modes block. Any MouseMode value, declared or not, is
        /// written as given.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetMouseModeAsync(MouseMode data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.MouseMode = data;
            var write = await this.WriteTouchModesDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetMouseMoveTrackModeEnable(bool data) => this.SetSynchronousValue(async () => await this.SetMouseMoveTrackModeEnableAsync(data));
        public Task<AcknowledgeEvent> SetMouseMoveTrackModeEnableAsync(bool data) => this.SetMouseMoveTrackModeEnableAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetMouseMoveTrackModeEnableAsync(bool data, CancellationToken token) => this.SetMouseMoveTrackModeEnableAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetMouseMoveTrackModeEnableAsync(bool data, int milliSecondsTimeout) => this.SetMouseMoveTrackModeEnableAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes MouseMoveTrackModeEnable in the touch modes block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetMouseMoveTrackModeEnableAsync(bool data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.MouseMoveTrackModeEnable = data;
            var write = await this.WriteTouchModesDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetMousePipeEnable(bool data) => this.SetSynchronousValue(async () => await this.SetMousePipeEnableAsync(data));
        public Task<AcknowledgeEvent> SetMousePipeEnableAsync(bool data) => this.SetMousePipeEnableAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetMousePipeEnableAsync(bool data, CancellationToken token) => this.SetMousePipeEnableAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetMousePipeEnableAsync(bool data, int milliSecondsTimeout) => this.SetMousePipeEnableAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes MousePipeEnable in the touch modes block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetMousePipeEnableAsync(bool data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.MousePipeEnable = data;
            var write = await this.WriteTouchModesDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetMouseRightClickEnable(bool data) => this.SetSynchronousValue(async () => await this.SetMouseRightClickEnableAsync(data));
        public Task<AcknowledgeEvent> SetMouseRightClickEnableAsync(bool data) => this.SetMouseRightClickEnableAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetMouseRightClickEnableAsync(bool data, CancellationToken token) => this.SetMouseRightClickEnableAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetMouseRightClickEnableAsync(bool data, int milliSecondsTimeout) => this.SetMouseRightClickEnableAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes MouseRightClickEnable without touching MouseRightClickSensitivity, which is
        /// written back as read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetMouseRightClickEnableAsync(bool data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.MouseRightClickEnable = data;
            var write = await this.WriteTouchModesDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetMouseRightClickSensitivity(byte data) => this.SetSynchronousValue(async () => await this.SetMouseRightClickSensitivityAsync(data));
        public Task<AcknowledgeEvent> SetMouseRightClickSensitivityAsync(byte data) => this.SetMouseRightClickSensitivityAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetMouseRightClickSensitivityAsync(byte data, CancellationToken token) => this.SetMouseRightClickSensitivityAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetMouseRightClickSensitivityAsync(byte data, int milliSecondsTimeout) => this.SetMouseRightClickSensitivityAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes MouseRightClickSensitivity in the touch modes block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetMouseRightClickSensitivityAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.MouseRightClickSensitivity = data;
            var write = await this.WriteTouchModesDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetNewTouchDelay(byte data) => this.SetSynchronousValue(async () => await this.SetNewTouchDelayAsync(data));
        public Task<AcknowledgeEvent> SetNewTouchDelayAsync(byte data) => this.SetNewTouchDelayAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetNewTouchDelayAsync(byte data, CancellationToken token) => this.SetNewTouchDelayAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetNewTouchDelayAsync(byte data, int milliSecondsTimeout) => this.SetNewTouchDelayAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes NewTouchDelay in the calibration block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetNewTouchDelayAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.NewTouchDelay = data;
            var write = await this.WriteCalibrationDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetRecoverySpeed(byte data) => this.SetSynchronousValue(async () => await this.SetRecoverySpeedAsync(data));
        public Task<AcknowledgeEvent> SetRecoverySpeedAsync(byte data) => this.SetRecoverySpeedAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetRecoverySpeedAsync(byte data, CancellationToken token) => this.SetRecoverySpeedAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetRecoverySpeedAsync(byte data, int milliSecondsTimeout) => this.SetRecoverySpeedAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes RecoverySpeed in the calibration block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetRecoverySpeedAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadCalibrationDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.RecoverySpeed = data;
            var write = await this.WriteCalibrationDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetScreenOrientation(ScreenOrientation data) => this.SetSynchronousValue(async () => await this.SetScreenOrientationAsync(data));
        public Task<AcknowledgeEvent> SetScreenOrientationAsync(ScreenOrientation data) => this.SetScreenOrientationAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetScreenOrientationAsync(ScreenOrientation data, CancellationToken token) => this.SetScreenOrientationAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetScreenOrientationAsync(ScreenOrientation data, int milliSecondsTimeout) => this.SetScreenOrientationAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes ScreenOrientation in the transform block. The matrix or gains are not adjusted
        /// to the new orientation here; they are written back exactly as read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetScreenOrientationAsync(ScreenOrientation data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchTransformDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.ScreenOrientation = data;
            var write = await this.WriteTouchTransformDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        /// <summary>
        /// Blocking setter for SeparationThreshold, using DefaultTimeout and no cancellation like
        /// the other blocking setters.
        /// </summary>
        public AcknowledgeState SetSeparationThreshold(byte data) => this.SetSynchronousValue(async () => await this.SetSeparationThresholdAsync(data));
        public Task<AcknowledgeEvent> SetSeparationThresholdAsync(byte data) => this.SetSeparationThresholdAsync(data, this.DefaultTimeout, CancellationToken.None);
        /// <summary>
        /// Blocking serial number write. It performs a single write with no read before it.
        /// </summary>
        public AcknowledgeState SetSerialNumber(string data) => this.SetSynchronousValue(async () => await this.SetSerialNumberAsync(data));
        public Task<AcknowledgeEvent> SetSerialNumberAsync(string data) => this.SetSerialNumberAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetSerialNumberAsync(string data, CancellationToken token) => this.SetSerialNumberAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetSerialNumberAsync(string data, int milliSecondsTimeout) => this.SetSerialNumberAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// The serial number is the whole block, so it is written without reading it first.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetSerialNumberAsync(string data, int milliSecondsTimeout, CancellationToken token)
        {
            // Builds a fresh SerialNumberData with only SerialNumber set. The string, even null,
            // is passed through without checks, and the Serial property is left unchanged.
            var write = await this.WriteSerialNumberDataAsync(new SerialNumberData { SerialNumber = data }, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetShadowSenseTouchDataEnable(bool data) => this.SetSynchronousValue(async () => await this.SetShadowSenseTouchDataEnableAsync(data));
        public Task<AcknowledgeEvent> SetShadowSenseTouchDataEnableAsync(bool data) => this.SetShadowSenseTouchDataEnableAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetShadowSenseTouchDataEnableAsync(bool data, CancellationToken token) => this.SetShadowSenseTouchDataEnableAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetShadowSenseTouchDataEnableAsync(bool data, int milliSecondsTimeout) => this.SetShadowSenseTouchDataEnableAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes ShadowSenseTouchDataEnable in the touch modes block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetShadowSenseTouchDataEnableAsync(bool data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.ShadowSenseTouchDataEnable = data;
            var write = await this.WriteTouchModesDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetShadowSenseTouchPipeEnable(bool data) => this.SetSynchronousValue(async () => await this.SetShadowSenseTouchPipeEnableAsync(data));
        public Task<AcknowledgeEvent> SetShadowSenseTouchPipeEnableAsync(bool data) => this.SetShadowSenseTouchPipeEnableAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetShadowSenseTouchPipeEnableAsync(bool data, CancellationToken token) => this.SetShadowSenseTouchPipeEnableAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetShadowSenseTouchPipeEnableAsync(bool data, int milliSecondsTimeout) => this.SetShadowSenseTouchPipeEnableAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes ShadowSenseTouchPipeEnable in the touch modes block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetShadowSenseTouchPipeEnableAsync(bool data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.ShadowSenseTouchPipeEnable = data;
            var write = await this.WriteTouchModesDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        /// <summary>
        /// Read-modify-write of the block from ReadStylusDataAsync, written back through
        /// WriteStylusDataAsync. StylusPalmRejectionRadius and StylusUpThreshold are written back
        /// as read. This block is not the StylusShadowsData block that holds the shadow area
        /// limits.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetStylusMinimumAreaAsync(ushort data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadStylusDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.StylusMinimumArea = data;
            var write = await this.WriteStylusDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetStylusPalmRejectionRadius(ushort data) => this.SetSynchronousValue(async () => await this.SetStylusPalmRejectionRadiusAsync(data));
        public Task<AcknowledgeEvent> SetStylusPalmRejectionRadiusAsync(ushort data) => this.SetStylusPalmRejectionRadiusAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetStylusPalmRejectionRadiusAsync(ushort data, CancellationToken token) => this.SetStylusPalmRejectionRadiusAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetStylusPalmRejectionRadiusAsync(ushort data, int milliSecondsTimeout) => this.SetStylusPalmRejectionRadiusAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes StylusPalmRejectionRadius in the block from ReadStylusDataAsync, leaving
        /// StylusUpThreshold and StylusMinimumArea as read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetStylusPalmRejectionRadiusAsync(ushort data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadStylusDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.StylusPalmRejectionRadius = data;
            var write = await this.WriteStylusDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetStylusShadowMaximumArea(ushort data) => this.SetSynchronousValue(async () => await this.SetStylusShadowMaximumAreaAsync(data));
        public Task<AcknowledgeEvent> SetStylusShadowMaximumAreaAsync(ushort data) => this.SetStylusShadowMaximumAreaAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetStylusShadowMaximumAreaAsync(ushort data, CancellationToken token) => this.SetStylusShadowMaximumAreaAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetStylusShadowMaximumAreaAsync(ushort data, int milliSecondsTimeout) => this.SetStylusShadowMaximumAreaAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes StylusShadowMaximumArea in the stylus shadows block. The eraser limits and the
        /// stylus minimum are written back unchanged.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetStylusShadowMaximumAreaAsync(ushort data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadStylusShadowsDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.StylusShadowMaximumArea = data;
            var write = await this.WriteStylusShadowsDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetStylusShadowMinimumArea(ushort data) => this.SetSynchronousValue(async () => await this.SetStylusShadowMinimumAreaAsync(data));
        public Task<AcknowledgeEvent> SetStylusShadowMinimumAreaAsync(ushort data) => this.SetStylusShadowMinimumAreaAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetStylusShadowMinimumAreaAsync(ushort data, CancellationToken token) => this.SetStylusShadowMinimumAreaAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetStylusShadowMinimumAreaAsync(ushort data, int milliSecondsTimeout) => this.SetStylusShadowMinimumAreaAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes StylusShadowMinimumArea in the stylus shadows block, with no check against the
        /// maximum.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetStylusShadowMinimumAreaAsync(ushort data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadStylusShadowsDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.StylusShadowMinimumArea = data;
            var write = await this.WriteStylusShadowsDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetStylusUpThreshold(byte data) => this.SetSynchronousValue(async () => await this.SetStylusUpThresholdAsync(data));
        public Task<AcknowledgeEvent> SetStylusUpThresholdAsync(byte data) => this.SetStylusUpThresholdAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetStylusUpThresholdAsync(byte data, CancellationToken token) => this.SetStylusUpThresholdAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetStylusUpThresholdAsync(byte data, int milliSecondsTimeout) => this.SetStylusUpThresholdAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes StylusUpThreshold in the block from ReadStylusDataAsync.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetStylusUpThresholdAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadStylusDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.StylusUpThreshold = data;
            var write = await this.WriteStylusDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        /// <summary>
        /// A wrong transform type throws ArgumentException out of this blocking call instead of
        /// returning a state, because SetSynchronousValue rethrows unwrapped.
        /// </summary>
        public AcknowledgeState SetTransform(object data) => this.SetSynchronousValue(async () => await this.SetTransformAsync(data));
        public Task<AcknowledgeEvent> SetTransformAsync(object data) => this.SetTransformAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetTransformAsync(object data, CancellationToken token) => this.SetTransformAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetTransformAsync(object data, int milliSecondsTimeout) => this.SetTransformAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// A DeviceSettingsMatrix3D switches the device to matrix mode, an AltTransform to
        /// gain/offset mode; orientation and the Mac flag keep the device's values.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetTransformAsync(object data, int milliSecondsTimeout, CancellationToken token)
        {
            // The block is read before the argument type is checked. An invalid argument therefore
            // still costs one device read, and a failed read returns its state without ever
            // reaching the type check.
            var read = await this.ReadTouchTransformDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            var d = read.Data;
            // Only the fields of the chosen mode are overwritten. For example, passing an
            // AltTransform leaves M11 to M33 as the device holds them, so a later switch back to
            // matrix mode uses those stored cells.
            if (data is DeviceSettingsMatrix3D matrix)
            {
                // Writing false selects matrix mode, matching how GetTransformAsync maps
                // TransformMode false to a DeviceSettingsMatrix3D.
                d.TransformMode = false;
                d.M11 = matrix.M11; d.M12 = matrix.M12; d.M13 = matrix.M13;
                d.M21 = matrix.M21; d.M22 = matrix.M22; d.M23 = matrix.M23;
                d.M31 = matrix.M31; d.M32 = matrix.M32; d.M33 = matrix.M33;
            }
            else if (data is AltTransform alt)
            {
                // Writing true selects gain and offset mode, the value GetTransformAsync maps back
                // to an AltTransform.
                d.TransformMode = true;
                d.TouchPositionGainX = alt.GainX;
                d.TouchPositionOffsetX = alt.OffsetX;
                d.TouchPositionGainY = alt.GainY;
                d.TouchPositionOffsetY = alt.OffsetY;
            }
            else
            {
                // Reached for null as well, since a null argument matches neither type test.
                // Nothing is written in that case.
                throw new ArgumentException("Transform must be a DeviceSettingsMatrix3D or an AltTransform", nameof(data));
            }

            // The block written carries the new mode and values plus the orientation and Mac flag
            // as read.
            var write = await this.WriteTouchTransformDataAsync(d, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetTransformMode(bool data) => this.SetSynchronousValue(async () => await this.SetTransformModeAsync(data));
        public Task<AcknowledgeEvent> SetTransformModeAsync(bool data) => this.SetTransformModeAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetTransformModeAsync(bool data, CancellationToken token) => this.SetTransformModeAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetTransformModeAsync(bool data, int milliSecondsTimeout) => this.SetTransformModeAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Flips TransformMode alone. The matrix and gains are not touched, so the mode switched to
        /// uses whatever values the device already stores for it.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetTransformModeAsync(bool data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchTransformDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            // For example, setting true on a device whose gains were never set writes the mode
            // with those stored gains unchanged.
            read.Data.TransformMode = data;
            var write = await this.WriteTouchTransformDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetWaterRejectAmount(byte data) => this.SetSynchronousValue(async () => await this.SetWaterRejectAmountAsync(data));
        public Task<AcknowledgeEvent> SetWaterRejectAmountAsync(byte data) => this.SetWaterRejectAmountAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetWaterRejectAmountAsync(byte data, CancellationToken token) => this.SetWaterRejectAmountAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetWaterRejectAmountAsync(byte data, int milliSecondsTimeout) => this.SetWaterRejectAmountAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes WaterRejectAmount in the water report block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetWaterRejectAmountAsync(byte data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadWaterReportDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.WaterRejectAmount = data;
            var write = await this.WriteWaterReportDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetWaterRejectMode(WaterRejectMode data) => this.SetSynchronousValue(async () => await this.SetWaterRejectModeAsync(data));
        public Task<AcknowledgeEvent> SetWaterRejectModeAsync(WaterRejectMode data) => this.SetWaterRejectModeAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetWaterRejectModeAsync(WaterRejectMode data, CancellationToken token) => this.SetWaterRejectModeAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetWaterRejectModeAsync(WaterRejectMode data, int milliSecondsTimeout) => this.SetWaterRejectModeAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes WaterRejectMode in the water report block; the amount and area limits are
        /// written back as read.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetWaterRejectModeAsync(WaterRejectMode data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadWaterReportDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.WaterRejectMode = data;
            var write = await this.WriteWaterReportDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetWaterShadowMaximumArea(ushort data) => this.SetSynchronousValue(async () => await this.SetWaterShadowMaximumAreaAsync(data));
        public Task<AcknowledgeEvent> SetWaterShadowMaximumAreaAsync(ushort data) => this.SetWaterShadowMaximumAreaAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetWaterShadowMaximumAreaAsync(ushort data, CancellationToken token) => this.SetWaterShadowMaximumAreaAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetWaterShadowMaximumAreaAsync(ushort data, int milliSecondsTimeout) => this.SetWaterShadowMaximumAreaAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes WaterShadowMaximumArea in the water report block, with no check against the
        /// minimum.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetWaterShadowMaximumAreaAsync(ushort data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadWaterReportDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.WaterShadowMaximumArea = data;
            var write = await this.WriteWaterReportDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetWaterShadowMinimumArea(ushort data) => this.SetSynchronousValue(async () => await this.SetWaterShadowMinimumAreaAsync(data));
        public Task<AcknowledgeEvent> SetWaterShadowMinimumAreaAsync(ushort data) => this.SetWaterShadowMinimumAreaAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetWaterShadowMinimumAreaAsync(ushort data, CancellationToken token) => this.SetWaterShadowMinimumAreaAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetWaterShadowMinimumAreaAsync(ushort data, int milliSecondsTimeout) => this.SetWaterShadowMinimumAreaAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes WaterShadowMinimumArea in the water report block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetWaterShadowMinimumAreaAsync(ushort data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadWaterReportDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.WaterShadowMinimumArea = data;
            var write = await this.WriteWaterReportDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetWindowsTouchDataEnable(bool data) => this.SetSynchronousValue(async () => await this.SetWindowsTouchDataEnableAsync(data));
        public Task<AcknowledgeEvent> SetWindowsTouchDataEnableAsync(bool data) => this.SetWindowsTouchDataEnableAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetWindowsTouchDataEnableAsync(bool data, CancellationToken token) => this.SetWindowsTouchDataEnableAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetWindowsTouchDataEnableAsync(bool data, int milliSecondsTimeout) => this.SetWindowsTouchDataEnableAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes WindowsTouchDataEnable in the touch modes block.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetWindowsTouchDataEnableAsync(bool data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.WindowsTouchDataEnable = data;
            var write = await this.WriteTouchModesDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        public AcknowledgeState SetWindowsTouchPipeEnable(bool data) => this.SetSynchronousValue(async () => await this.SetWindowsTouchPipeEnableAsync(data));
        public Task<AcknowledgeEvent> SetWindowsTouchPipeEnableAsync(bool data) => this.SetWindowsTouchPipeEnableAsync(data, this.DefaultTimeout, CancellationToken.None);
        public Task<AcknowledgeEvent> SetWindowsTouchPipeEnableAsync(bool data, CancellationToken token) => this.SetWindowsTouchPipeEnableAsync(data, this.DefaultTimeout, token);
        public Task<AcknowledgeEvent> SetWindowsTouchPipeEnableAsync(bool data, int milliSecondsTimeout) => this.SetWindowsTouchPipeEnableAsync(data, milliSecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Changes WindowsTouchPipeEnable in the touch modes block, costing one read and one write
        /// like every touch-mode setter.
        /// </summary>
        public virtual async Task<AcknowledgeEvent> SetWindowsTouchPipeEnableAsync(bool data, int milliSecondsTimeout, CancellationToken token)
        {
            var read = await this.ReadTouchModesDataAsync(milliSecondsTimeout, token);
            if (read.Failed)
            {
                return new AcknowledgeEvent(read.Id, read.State, read.Retries);
            }

            read.Data.WindowsTouchPipeEnable = data;
            var write = await this.WriteTouchModesDataAsync(read.Data, milliSecondsTimeout, token);
            return new AcknowledgeEvent(write.Id, write.State, write.Retries);
        }
        #endregion
    }
}
