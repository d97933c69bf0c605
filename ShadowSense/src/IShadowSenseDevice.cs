/*
 * Declares the whole contract for one connected touch sensor. It has three parts: a lifecycle of
 * open, close and dispose; push streams that deliver reports as IObservable sequences; and a large
 * command surface through which each device setting can be read or written. Each command comes as
 * one blocking member, which returns an AcknowledgeState and hands any payload back through an out
 * parameter. Four task-returning forms sit beside it and differ only in whether they accept a
 * cancellation token, a millisecond timeout, or both. The interface holds no state and imposes no
 * call order, so callers use IsOpen and IsDisposed to check the handle before they send commands.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using ShadowSense.Events;
using ShadowSense.Models;

namespace ShadowSense
{
    /// <summary>
    /// Because the interface extends IDisposable, a device handle can be used in a using block, and
    /// IsDisposed reports whether Dispose has run. Any class that implements the interface must
    /// supply each of the several hundred members below. Adding one member to a group here
    /// therefore stops every implementer from compiling until it is added there too.
    /// </summary>
    public interface IShadowSenseDevice : IDisposable
    {
        /// <summary>
        /// IsDisposed and IsOpen are separate read-only flags. Neither is defined in terms of the
        /// other through this interface, so a caller that needs both facts must read both.
        /// </summary>
        bool IsDisposed          { get; }
        /// <summary>
        /// The interface declares no event for changes to this flag. Code that reacts to an open or
        /// a close must poll it, or track the results of OpenDevice and CloseDevice itself.
        /// </summary>
        bool IsOpen              { get; }
        /// <summary>
        /// DevicePath, Name and Serial are read-only strings with no setter, so a caller cannot
        /// change them through this interface.
        /// </summary>
        string DevicePath        { get; }
        string Name              { get; }
        /// <summary>
        /// Version is typed ShadowSenseVersion, while GetRevisionNumber yields a string. They are
        /// separate members, and nothing here converts one into the other.
        /// </summary>
        ShadowSenseVersion Version { get; }
        /// <summary>
        /// Reading Serial returns only a string, while GetSerialNumber returns an AcknowledgeState
        /// alongside its string. Only the method form can report whether the request behind the
        /// value succeeded.
        /// </summary>
        string Serial            { get; }
        /// <summary>
        /// Supports is read-only and typed ShadowSenseSupports. No command member takes it as an
        /// argument, so any choice of which commands to send based on it happens outside these
        /// signatures.
        /// </summary>
        ShadowSenseSupports Supports { get; }

        /// <summary>
        /// This is the only timeout exposed as a property. The per-call timeouts are int parameters
        /// named milliSecondsTimeout, and no blocking member takes one. As a plain int, its type
        /// permits zero and negative values, and the interface declares no range for it.
        /// </summary>
        int DefaultTimeout { get; set; }
        /// <summary>
        /// The four Enable flags and LogOn are plain settable bools. Assigning one returns nothing,
        /// so a failure to apply it cannot show up in a return value. The Set...Enable commands
        /// further down are different: each returns an AcknowledgeState.
        /// </summary>
        bool EnableTouchData   { get; set; }
        bool EnableShapeData   { get; set; }
        bool EnableAngleData   { get; set; }
        bool EnableLedData     { get; set; }
        bool LogOn             { get; set; }

        /// <summary>
        /// Three streams share the element type DeviceConfiguration: this one,
        /// RevisionNumberObservable and SensorStatusObservable. RequestSetupData returns the same
        /// type. A handler cannot tell from the type alone which stream an item came from, so give
        /// each stream its own subscription when the source matters.
        /// </summary>
        IObservable<DeviceConfiguration>           DeviceConfigurationObservable { get; }
        IObservable<DeviceConfiguration>           RevisionNumberObservable      { get; }
        IObservable<DeviceConfiguration>           SensorStatusObservable        { get; }
        /// <summary>
        /// Touches arrive on two streams, single ShadowSenseTouch items and ShadowSenseTouchFrame
        /// items. Subscribing to one does not subscribe to the other. A consumer that wants both
        /// calls Subscribe on each and must later dispose both of the IDisposable tokens those
        /// calls return.
        /// </summary>
        IObservable<ShadowSenseTouch>              TouchReportObservable         { get; }
        IObservable<ShadowSenseTouchFrame>         TouchFrameReportObservable    { get; }
        IObservable<ShadowSenseShape>              ShapeReportObservable         { get; }
        /// <summary>
        /// AngleReportObservable and NVISAngleObservable both carry ShadowSenseAngle. As with the
        /// configuration streams, the element type alone does not say which of the two produced an
        /// item.
        /// </summary>
        IObservable<ShadowSenseAngle>              AngleReportObservable         { get; }
        IObservable<ShadowSenseLedDelta>           LedDeltaReportObservable      { get; }
        /// <summary>
        /// PhysicalSize, Camera, CalibrationStatus and ShadowSenseSensorPositions each have their
        /// own stream. Subscribe on any IObservable returns an IDisposable, and disposing that
        /// token stops delivery to that one subscriber, separately from disposing the device
        /// handle.
        /// </summary>
        IObservable<PhysicalSize>                  PhysicalSizeObservable        { get; }
        IObservable<Camera>                        CameraSetupObservable         { get; }
        IObservable<CalibrationStatus>             CalibrationStatusObservable   { get; }
        IObservable<ShadowSenseSensorPositions>    SensorPositionsObservable     { get; }
        IObservable<ShadowSenseAngle>              NVISAngleObservable           { get; }
        /// <summary>
        /// ComStatusObservable is the only member typed with ResponseData. No command returns that
        /// type, so this stream is the one place in the interface where ResponseData values reach a
        /// caller.
        /// </summary>
        IObservable<ResponseData>                  ComStatusObservable           { get; }

        // 設備開關
        bool OpenDevice();
        /// <summary>
        /// OpenDevice reports its outcome as a bool, while CloseDevice returns nothing. A failed
        /// close cannot be seen from the call itself, and IsOpen is the member left for checking
        /// the state afterwards.
        /// </summary>
        void CloseDevice();
        /// <summary>
        /// The async open and close mirror the blocking pair but take neither a token nor a
        /// timeout, unlike the command members below. An await on them cannot be bounded or
        /// cancelled through this interface's parameters.
        /// </summary>
        Task<bool> OpenDeviceAsync();
        Task       CloseDeviceAsync();

        // HID 斷開
        AcknowledgeState HidDetach(short slaveId, int retryCount = 2);
        /// <summary>
        /// The default retryCount of 2 is a compile-time constant copied into every call site that
        /// omits it. Changing the 2 here affects already compiled callers only after they are
        /// rebuilt. A call made through a variable of a concrete class type uses that class's
        /// declared default, which can differ from this one.
        /// </summary>
        Task<AcknowledgeEvent> HidDetachAsync(short slaveId, int retryCount = 2);
        Task<AcknowledgeEvent> HidDetachAsync(short slaveId, System.Threading.CancellationToken token, int retryCount = 2);
        /// <summary>
        /// Overload trap: HidDetachAsync(id, 5000) fits both (short, int retryCount) and (short,
        /// int milliSecondsTimeout, int retryCount = 2). C# prefers the candidate that needs no
        /// default filled in, so 5000 becomes the retry count, not a timeout. To pass a timeout,
        /// use the named argument milliSecondsTimeout: 5000, or supply both ints, as in
        /// HidDetachAsync(id, 5000, 2).
        /// </summary>
        Task<AcknowledgeEvent> HidDetachAsync(short slaveId, int milliSecondsTimeout, int retryCount = 2);
        /// <summary>
        /// slaveId is a short. A constant such as 1 converts implicitly, but an int variable needs
        /// an explicit cast, and in unchecked code (short)40000 wraps to -25536. Like every
        /// four-limit overload, this one takes the timeout before the token, with retryCount last.
        /// </summary>
        Task<AcknowledgeEvent> HidDetachAsync(short slaveId, int milliSecondsTimeout, System.Threading.CancellationToken token, int retryCount = 2);

        // ==== Read/Write 函式 ====

        #region AuxiliaryPortData
        AcknowledgeState ReadAuxiliaryPortData(out AuxiliaryPortData data);
        /// <summary>
        /// Each Read group has the same shape. A blocking Read fills an out parameter and returns
        /// AcknowledgeState, and four async forms return AcknowledgeEvent&lt;T&gt;, where T is that
        /// same data type. Choosing an async overload changes only which limits apply: none, a
        /// token, a timeout in milliseconds, or both. The payload type stays the same across all of
        /// them.
        /// </summary>
        Task<AcknowledgeEvent<AuxiliaryPortData>> ReadAuxiliaryPortDataAsync();
        /// <summary>
        /// CancellationToken is written out with its full namespace here and throughout, because
        /// System.Threading is not among the usings at the top of the file. Adding that using would
        /// let these signatures be shortened without changing their meaning.
        /// </summary>
        Task<AcknowledgeEvent<AuxiliaryPortData>> ReadAuxiliaryPortDataAsync(System.Threading.CancellationToken token);
        /// <summary>
        /// milliSecondsTimeout is a plain int, so its type allows zero and negative values, and
        /// nothing in the interface states how such values are treated. Confirm in the implementing
        /// class what they do before passing anything other than a positive count.
        /// </summary>
        Task<AcknowledgeEvent<AuxiliaryPortData>> ReadAuxiliaryPortDataAsync(int milliSecondsTimeout);
        /// <summary>
        /// In every group, the overload that takes both limits puts the timeout before the token,
        /// and for Set and Write members both follow the data argument. A call written for one
        /// group can therefore be adapted to another by changing only the method name and the data.
        /// </summary>
        Task<AcknowledgeEvent<AuxiliaryPortData>> ReadAuxiliaryPortDataAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region CalibrationData
        /// <summary>
        /// C# requires an implementation to assign an out parameter before any normal return, so
        /// the variable passed here always holds a value after the call, whatever state comes back.
        /// Whether that value means anything when the acknowledgement is unfavourable is up to the
        /// implementation, so test the returned AcknowledgeState before using the data.
        /// </summary>
        AcknowledgeState ReadCalibrationData(out CalibrationData data);
        Task<AcknowledgeEvent<CalibrationData>> ReadCalibrationDataAsync();
        Task<AcknowledgeEvent<CalibrationData>> ReadCalibrationDataAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<CalibrationData>> ReadCalibrationDataAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<CalibrationData>> ReadCalibrationDataAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region CalibrationDataEx
        /// <summary>
        /// CalibrationDataEx is a separate type from CalibrationData, with its own read and write
        /// groups. No member converts between the two, so a value read through one group cannot be
        /// passed to the other group's write.
        /// </summary>
        AcknowledgeState ReadCalibrationDataEx(out CalibrationDataEx data);
        Task<AcknowledgeEvent<CalibrationDataEx>> ReadCalibrationDataExAsync();
        Task<AcknowledgeEvent<CalibrationDataEx>> ReadCalibrationDataExAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<CalibrationDataEx>> ReadCalibrationDataExAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<CalibrationDataEx>> ReadCalibrationDataExAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region PowerModeData
        /// <summary>
        /// The power mode is reachable in two forms: this PowerModeData record, and the
        /// DevicePowerMode value from GetPowerMode and SetPowerMode. The types differ and no member
        /// links them, so keep each read and its matching write on the same form.
        /// </summary>
        AcknowledgeState ReadPowerModeData(out PowerModeData data);
        Task<AcknowledgeEvent<PowerModeData>> ReadPowerModeDataAsync();
        Task<AcknowledgeEvent<PowerModeData>> ReadPowerModeDataAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<PowerModeData>> ReadPowerModeDataAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<PowerModeData>> ReadPowerModeDataAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region RegionsMaskData
        /// <summary>
        /// The record form takes no argument and yields RegionsMaskData. GetRegionMask takes a
        /// Regions id and yields a single ScreenMask. The two return different types, so a value
        /// from one cannot be handed to the other's writer.
        /// </summary>
        AcknowledgeState ReadRegionsMaskData(out RegionsMaskData data);
        Task<AcknowledgeEvent<RegionsMaskData>> ReadRegionsMaskDataAsync();
        Task<AcknowledgeEvent<RegionsMaskData>> ReadRegionsMaskDataAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<RegionsMaskData>> ReadRegionsMaskDataAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<RegionsMaskData>> ReadRegionsMaskDataAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region RevisionNumberData
        /// <summary>
        /// Revision data reaches callers in three types: this RevisionNumberData record, the string
        /// from GetRevisionNumber, and DeviceConfiguration items on RevisionNumberObservable. None
        /// can stand in for another without conversion code, and the interface supplies none.
        /// </summary>
        AcknowledgeState ReadRevisionNumberData(out RevisionNumberData data);
        Task<AcknowledgeEvent<RevisionNumberData>> ReadRevisionNumberDataAsync();
        Task<AcknowledgeEvent<RevisionNumberData>> ReadRevisionNumberDataAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<RevisionNumberData>> ReadRevisionNumberDataAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<RevisionNumberData>> ReadRevisionNumberDataAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region ScreenMaskData
        /// <summary>
        /// ScreenMaskData is the record type, while GetScreenMask and SetScreenMask move a
        /// ScreenMask. The two are distinct types, so values cannot be swapped between this read
        /// group and that get and set pair.
        /// </summary>
        AcknowledgeState ReadScreenMaskData(out ScreenMaskData data);
        Task<AcknowledgeEvent<ScreenMaskData>> ReadScreenMaskDataAsync();
        Task<AcknowledgeEvent<ScreenMaskData>> ReadScreenMaskDataAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ScreenMaskData>> ReadScreenMaskDataAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ScreenMaskData>> ReadScreenMaskDataAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region SerialNumberData
        /// <summary>
        /// Serial numbers come as SerialNumberData here, as a string from GetSerialNumber, and
        /// through the Serial property. For writing, WriteSerialNumberData takes the record and
        /// SetSerialNumber takes a string, and each returns its own acknowledgement.
        /// </summary>
        AcknowledgeState ReadSerialNumberData(out SerialNumberData data);
        Task<AcknowledgeEvent<SerialNumberData>> ReadSerialNumberDataAsync();
        Task<AcknowledgeEvent<SerialNumberData>> ReadSerialNumberDataAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<SerialNumberData>> ReadSerialNumberDataAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<SerialNumberData>> ReadSerialNumberDataAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region StylusData
        /// <summary>
        /// StylusData and StylusShadowsData are record types separate from the single stylus values
        /// further down, such as the ushort returned by GetStylusMinimumArea. Mixing the record
        /// reads with the per-value gets means reconciling different types by hand.
        /// </summary>
        AcknowledgeState ReadStylusData(out StylusData data);
        Task<AcknowledgeEvent<StylusData>> ReadStylusDataAsync();
        Task<AcknowledgeEvent<StylusData>> ReadStylusDataAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<StylusData>> ReadStylusDataAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<StylusData>> ReadStylusDataAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region StylusShadowsData
        AcknowledgeState ReadStylusShadowsData(out StylusShadowsData data);
        Task<AcknowledgeEvent<StylusShadowsData>> ReadStylusShadowsDataAsync();
        Task<AcknowledgeEvent<StylusShadowsData>> ReadStylusShadowsDataAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<StylusShadowsData>> ReadStylusShadowsDataAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<StylusShadowsData>> ReadStylusShadowsDataAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region TouchModesData
        /// <summary>
        /// TouchModesData has a read group and a write group of identical shape. Reading a value,
        /// changing it and writing it back uses this one type throughout, with no conversion step
        /// between the calls.
        /// </summary>
        AcknowledgeState ReadTouchModesData(out TouchModesData data);
        Task<AcknowledgeEvent<TouchModesData>> ReadTouchModesDataAsync();
        Task<AcknowledgeEvent<TouchModesData>> ReadTouchModesDataAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<TouchModesData>> ReadTouchModesDataAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<TouchModesData>> ReadTouchModesDataAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region TouchTransformData
        /// <summary>
        /// TouchTransformData is strongly typed, unlike GetTransform and SetTransform, which pass
        /// object. The compiler checks arguments to this pair, while the object pair accepts any
        /// value at compile time.
        /// </summary>
        AcknowledgeState ReadTouchTransformData(out TouchTransformData data);
        Task<AcknowledgeEvent<TouchTransformData>> ReadTouchTransformDataAsync();
        Task<AcknowledgeEvent<TouchTransformData>> ReadTouchTransformDataAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<TouchTransformData>> ReadTouchTransformDataAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<TouchTransformData>> ReadTouchTransformDataAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region VirtualButtonData
        /// <summary>
        /// This is the only Read that takes an input: a byte id chooses what to read, so 0 to 255
        /// is the whole range a caller can ask for. The result is a List, whose type allows several
        /// entries for one id. The matching write takes only the list, with no separate id
        /// argument.
        /// </summary>
        AcknowledgeState ReadVirtualButtonData(byte id, out List<VirtualButtonData> data);
        Task<AcknowledgeEvent<List<VirtualButtonData>>> ReadVirtualButtonDataAsync(byte id);
        Task<AcknowledgeEvent<List<VirtualButtonData>>> ReadVirtualButtonDataAsync(byte id, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<List<VirtualButtonData>>> ReadVirtualButtonDataAsync(byte id, int milliSecondsTimeout);
        Task<AcknowledgeEvent<List<VirtualButtonData>>> ReadVirtualButtonDataAsync(byte id, int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region WaterReportData
        /// <summary>
        /// Water report settings move as one WaterReportData record here. The individual water
        /// values, such as the reject mode, amount and shadow areas, have their own typed Get and
        /// Set members further down.
        /// </summary>
        AcknowledgeState ReadWaterReportData(out WaterReportData data);
        Task<AcknowledgeEvent<WaterReportData>> ReadWaterReportDataAsync();
        Task<AcknowledgeEvent<WaterReportData>> ReadWaterReportDataAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<WaterReportData>> ReadWaterReportDataAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<WaterReportData>> ReadWaterReportDataAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region ComPassThroughData
        /// <summary>
        /// Pass-through data is read and written with the same ComPassThroughData type, so a value
        /// read here can be given to WriteComPassThroughData unchanged.
        /// </summary>
        AcknowledgeState ReadComPassThroughData(out ComPassThroughData data);
        Task<AcknowledgeEvent<ComPassThroughData>> ReadComPassThroughDataAsync();
        Task<AcknowledgeEvent<ComPassThroughData>> ReadComPassThroughDataAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ComPassThroughData>> ReadComPassThroughDataAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ComPassThroughData>> ReadComPassThroughDataAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region DebugLedData
        /// <summary>
        /// The Read form takes no input and only returns a DebugLedData. The value to apply goes
        /// through WriteToggleDebugLED, which accepts the same type.
        /// </summary>
        AcknowledgeState ReadToggleDebugLED(out DebugLedData data);
        Task<AcknowledgeEvent<DebugLedData>> ReadToggleDebugLEDAsync();
        Task<AcknowledgeEvent<DebugLedData>> ReadToggleDebugLEDAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<DebugLedData>> ReadToggleDebugLEDAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<DebugLedData>> ReadToggleDebugLEDAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region Reboot / Reset
        /// <summary>
        /// Reboot and ResetCalibration carry no payload. Their async forms return the non-generic
        /// AcknowledgeEvent rather than AcknowledgeEvent&lt;T&gt;, so awaiting them yields only the
        /// acknowledgement.
        /// </summary>
        AcknowledgeState Reboot();
        Task<AcknowledgeEvent> RebootAsync();
        Task<AcknowledgeEvent> RebootAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> RebootAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent> RebootAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);

        /// <summary>
        /// RequestSetupData returns DeviceConfiguration, the type delivered by
        /// DeviceConfigurationObservable and two other streams. A handler written for those stream
        /// items can also process the value returned here.
        /// </summary>
        AcknowledgeState RequestSetupData(out DeviceConfiguration data);
        Task<AcknowledgeEvent<DeviceConfiguration>> RequestSetupDataAsync();
        Task<AcknowledgeEvent<DeviceConfiguration>> RequestSetupDataAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<DeviceConfiguration>> RequestSetupDataAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<DeviceConfiguration>> RequestSetupDataAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);

        /// <summary>
        /// ResetCalibration takes no arguments, so the caller cannot choose what it resets. The
        /// calibration records themselves are written separately through WriteCalibrationData and
        /// WriteCalibrationDataEx.
        /// </summary>
        AcknowledgeState ResetCalibration();
        Task<AcknowledgeEvent> ResetCalibrationAsync();
        Task<AcknowledgeEvent> ResetCalibrationAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> ResetCalibrationAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent> ResetCalibrationAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region Write functions

        /// <summary>
        /// Each Write group takes the value as its first argument and returns no data. The blocking
        /// form returns AcknowledgeState and the async forms return the non-generic
        /// AcknowledgeEvent, and any timeout and token always follow the data argument.
        /// </summary>
        AcknowledgeState WriteComPassThroughData(ComPassThroughData data);
        Task<AcknowledgeEvent> WriteComPassThroughDataAsync(ComPassThroughData data);
        Task<AcknowledgeEvent> WriteComPassThroughDataAsync(ComPassThroughData data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WriteComPassThroughDataAsync(ComPassThroughData data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WriteComPassThroughDataAsync(ComPassThroughData data, int milliSecondsTimeout, System.Threading.CancellationToken token);

        AcknowledgeState WriteToggleDebugLED(DebugLedData data);
        Task<AcknowledgeEvent> WriteToggleDebugLEDAsync(DebugLedData data);
        Task<AcknowledgeEvent> WriteToggleDebugLEDAsync(DebugLedData data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WriteToggleDebugLEDAsync(DebugLedData data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WriteToggleDebugLEDAsync(DebugLedData data, int milliSecondsTimeout, System.Threading.CancellationToken token);

        AcknowledgeState WriteAuxiliaryPortData(AuxiliaryPortData data);
        Task<AcknowledgeEvent> WriteAuxiliaryPortDataAsync(AuxiliaryPortData data);
        Task<AcknowledgeEvent> WriteAuxiliaryPortDataAsync(AuxiliaryPortData data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WriteAuxiliaryPortDataAsync(AuxiliaryPortData data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WriteAuxiliaryPortDataAsync(AuxiliaryPortData data, int milliSecondsTimeout, System.Threading.CancellationToken token);

        /// <summary>
        /// No single member writes CalibrationData and CalibrationDataEx together. A caller
        /// updating both makes two calls and has two acknowledgements to check, one of which can
        /// fail while the other succeeds.
        /// </summary>
        AcknowledgeState WriteCalibrationData(CalibrationData data);
        Task<AcknowledgeEvent> WriteCalibrationDataAsync(CalibrationData data);
        Task<AcknowledgeEvent> WriteCalibrationDataAsync(CalibrationData data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WriteCalibrationDataAsync(CalibrationData data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WriteCalibrationDataAsync(CalibrationData data, int milliSecondsTimeout, System.Threading.CancellationToken token);

        AcknowledgeState WriteCalibrationDataEx(CalibrationDataEx data);
        Task<AcknowledgeEvent> WriteCalibrationDataExAsync(CalibrationDataEx data);
        Task<AcknowledgeEvent> WriteCalibrationDataExAsync(CalibrationDataEx data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WriteCalibrationDataExAsync(CalibrationDataEx data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WriteCalibrationDataExAsync(CalibrationDataEx data, int milliSecondsTimeout, System.Threading.CancellationToken token);

        AcknowledgeState WritePowerModeData(PowerModeData data);
        Task<AcknowledgeEvent> WritePowerModeDataAsync(PowerModeData data);
        Task<AcknowledgeEvent> WritePowerModeDataAsync(PowerModeData data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WritePowerModeDataAsync(PowerModeData data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WritePowerModeDataAsync(PowerModeData data, int milliSecondsTimeout, System.Threading.CancellationToken token);

        AcknowledgeState WriteRegionsMaskData(RegionsMaskData data);
        Task<AcknowledgeEvent> WriteRegionsMaskDataAsync(RegionsMaskData data);
        Task<AcknowledgeEvent> WriteRegionsMaskDataAsync(RegionsMaskData data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WriteRegionsMaskDataAsync(RegionsMaskData data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WriteRegionsMaskDataAsync(RegionsMaskData data, int milliSecondsTimeout, System.Threading.CancellationToken token);

        AcknowledgeState WriteScreenMaskData(ScreenMaskData data);
        Task<AcknowledgeEvent> WriteScreenMaskDataAsync(ScreenMaskData data);
        Task<AcknowledgeEvent> WriteScreenMaskDataAsync(ScreenMaskData data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WriteScreenMaskDataAsync(ScreenMaskData data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WriteScreenMaskDataAsync(ScreenMaskData data, int milliSecondsTimeout, System.Threading.CancellationToken token);

        AcknowledgeState WriteSerialNumberData(SerialNumberData data);
        Task<AcknowledgeEvent> WriteSerialNumberDataAsync(SerialNumberData data);
        Task<AcknowledgeEvent> WriteSerialNumberDataAsync(SerialNumberData data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WriteSerialNumberDataAsync(SerialNumberData data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WriteSerialNumberDataAsync(SerialNumberData data, int milliSecondsTimeout, System.Threading.CancellationToken token);

        AcknowledgeState WriteStylusData(StylusData data);
        Task<AcknowledgeEvent> WriteStylusDataAsync(StylusData data);
        Task<AcknowledgeEvent> WriteStylusDataAsync(StylusData data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WriteStylusDataAsync(StylusData data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WriteStylusDataAsync(StylusData data, int milliSecondsTimeout, System.Threading.CancellationToken token);

        AcknowledgeState WriteStylusShadowsData(StylusShadowsData data);
        Task<AcknowledgeEvent> WriteStylusShadowsDataAsync(StylusShadowsData data);
        Task<AcknowledgeEvent> WriteStylusShadowsDataAsync(StylusShadowsData data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WriteStylusShadowsDataAsync(StylusShadowsData data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WriteStylusShadowsDataAsync(StylusShadowsData data, int milliSecondsTimeout, System.Threading.CancellationToken token);

        AcknowledgeState WriteTouchModesData(TouchModesData data);
        Task<AcknowledgeEvent> WriteTouchModesDataAsync(TouchModesData data);
        Task<AcknowledgeEvent> WriteTouchModesDataAsync(TouchModesData data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WriteTouchModesDataAsync(TouchModesData data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WriteTouchModesDataAsync(TouchModesData data, int milliSecondsTimeout, System.Threading.CancellationToken token);

        AcknowledgeState WriteTouchTransformData(TouchTransformData data);
        Task<AcknowledgeEvent> WriteTouchTransformDataAsync(TouchTransformData data);
        Task<AcknowledgeEvent> WriteTouchTransformDataAsync(TouchTransformData data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WriteTouchTransformDataAsync(TouchTransformData data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WriteTouchTransformDataAsync(TouchTransformData data, int milliSecondsTimeout, System.Threading.CancellationToken token);

        /// <summary>
        /// This list is the only collection-typed input in the interface. Its type allows an empty
        /// list or null, and nothing in the signature says how either is handled.
        /// </summary>
        AcknowledgeState WriteVirtualButtonData(List<VirtualButtonData> data);
        Task<AcknowledgeEvent> WriteVirtualButtonDataAsync(List<VirtualButtonData> data);
        Task<AcknowledgeEvent> WriteVirtualButtonDataAsync(List<VirtualButtonData> data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WriteVirtualButtonDataAsync(List<VirtualButtonData> data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WriteVirtualButtonDataAsync(List<VirtualButtonData> data, int milliSecondsTimeout, System.Threading.CancellationToken token);

        AcknowledgeState WriteWaterReportData(WaterReportData data);
        Task<AcknowledgeEvent> WriteWaterReportDataAsync(WaterReportData data);
        Task<AcknowledgeEvent> WriteWaterReportDataAsync(WaterReportData data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> WriteWaterReportDataAsync(WaterReportData data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> WriteWaterReportDataAsync(WaterReportData data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region Get functions

        /// <summary>
        /// Each Get returns one setting through an out value whose type sets its range: byte
        /// settings span 0 to 255, ushort settings 0 to 65535, and bool settings true or false. The
        /// async forms wrap that same type, so GetActiveModeFrameTimeAsync yields an
        /// AcknowledgeEvent&lt;byte&gt;.
        /// </summary>
        AcknowledgeState GetActiveModeFrameTime(out byte data);
        Task<AcknowledgeEvent<byte>> GetActiveModeFrameTimeAsync();
        Task<AcknowledgeEvent<byte>> GetActiveModeFrameTimeAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetActiveModeFrameTimeAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetActiveModeFrameTimeAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// Active and idle LED brightness are both bytes, so either value can be copied to the
        /// other without a cast. Frame time is different: the active value is a byte and the idle
        /// value a ushort, so an idle value of 1000 cannot be copied into the active setting.
        /// </summary>
        AcknowledgeState GetActiveModeLedBrightness(out byte data);
        Task<AcknowledgeEvent<byte>> GetActiveModeLedBrightnessAsync();
        Task<AcknowledgeEvent<byte>> GetActiveModeLedBrightnessAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetActiveModeLedBrightnessAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetActiveModeLedBrightnessAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetCalibrationPeriod(out byte data);
        Task<AcknowledgeEvent<byte>> GetCalibrationPeriodAsync();
        Task<AcknowledgeEvent<byte>> GetCalibrationPeriodAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetCalibrationPeriodAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetCalibrationPeriodAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// GetCompilerOptions has no matching setter, so CompilerState can only be read through
        /// this interface, never written. GetRevisionNumber is read-only in the same way.
        /// </summary>
        AcknowledgeState GetCompilerOptions(out CompilerState data);
        Task<AcknowledgeEvent<CompilerState>> GetCompilerOptionsAsync();
        Task<AcknowledgeEvent<CompilerState>> GetCompilerOptionsAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<CompilerState>> GetCompilerOptionsAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<CompilerState>> GetCompilerOptionsAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// Device-side switches such as the eraser enable are read here as bool and written with
        /// the matching Set command. These are separate members from the Enable properties at the
        /// top of the interface, which return no acknowledgement.
        /// </summary>
        AcknowledgeState GetEraserEnable(out bool data);
        Task<AcknowledgeEvent<bool>> GetEraserEnableAsync();
        Task<AcknowledgeEvent<bool>> GetEraserEnableAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<bool>> GetEraserEnableAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<bool>> GetEraserEnableAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// Area limits come in minimum and maximum pairs for the eraser and for its shadow, all of
        /// them ushort. Nothing in these signatures ties a minimum to its maximum, so code that
        /// writes a pair should keep the order itself, for example not sending a minimum of 500
        /// with a maximum of 200.
        /// </summary>
        AcknowledgeState GetEraserMaximumArea(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetEraserMaximumAreaAsync();
        Task<AcknowledgeEvent<ushort>> GetEraserMaximumAreaAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetEraserMaximumAreaAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetEraserMaximumAreaAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetEraserMinimumArea(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetEraserMinimumAreaAsync();
        Task<AcknowledgeEvent<ushort>> GetEraserMinimumAreaAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetEraserMinimumAreaAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetEraserMinimumAreaAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetEraserShadowMaximumArea(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetEraserShadowMaximumAreaAsync();
        Task<AcknowledgeEvent<ushort>> GetEraserShadowMaximumAreaAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetEraserShadowMaximumAreaAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetEraserShadowMaximumAreaAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetEraserShadowMinimumArea(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetEraserShadowMinimumAreaAsync();
        Task<AcknowledgeEvent<ushort>> GetEraserShadowMinimumAreaAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetEraserShadowMinimumAreaAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetEraserShadowMinimumAreaAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// Filter depth and filter size are separate byte settings, each limited by its type to 0
        /// to 255. Reading or writing one does not involve the other.
        /// </summary>
        AcknowledgeState GetFilterDepth(out byte data);
        Task<AcknowledgeEvent<byte>> GetFilterDepthAsync();
        Task<AcknowledgeEvent<byte>> GetFilterDepthAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetFilterDepthAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetFilterDepthAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetFilterSize(out byte data);
        Task<AcknowledgeEvent<byte>> GetFilterSizeAsync();
        Task<AcknowledgeEvent<byte>> GetFilterSizeAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetFilterSizeAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetFilterSizeAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetHoverThreshold(out byte data);
        Task<AcknowledgeEvent<byte>> GetHoverThresholdAsync();
        Task<AcknowledgeEvent<byte>> GetHoverThresholdAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetHoverThresholdAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetHoverThresholdAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// Idle frame time and time until idle are both ushort, so each can hold up to 65535. The
        /// interface states no unit for either value.
        /// </summary>
        AcknowledgeState GetIdleModeFrameTime(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetIdleModeFrameTimeAsync();
        Task<AcknowledgeEvent<ushort>> GetIdleModeFrameTimeAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetIdleModeFrameTimeAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetIdleModeFrameTimeAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetIdleModeLedBrightness(out byte data);
        Task<AcknowledgeEvent<byte>> GetIdleModeLedBrightnessAsync();
        Task<AcknowledgeEvent<byte>> GetIdleModeLedBrightnessAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetIdleModeLedBrightnessAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetIdleModeLedBrightnessAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetIdleModeTimeUntilIdle(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetIdleModeTimeUntilIdleAsync();
        Task<AcknowledgeEvent<ushort>> GetIdleModeTimeUntilIdleAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetIdleModeTimeUntilIdleAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetIdleModeTimeUntilIdleAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetIRFrequency(out byte data);
        Task<AcknowledgeEvent<byte>> GetIRFrequencyAsync();
        Task<AcknowledgeEvent<byte>> GetIRFrequencyAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetIRFrequencyAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetIRFrequencyAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetMacTransformEnable(out bool data);
        Task<AcknowledgeEvent<bool>> GetMacTransformEnableAsync();
        Task<AcknowledgeEvent<bool>> GetMacTransformEnableAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<bool>> GetMacTransformEnableAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<bool>> GetMacTransformEnableAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetMaximumShadow(out byte data);
        Task<AcknowledgeEvent<byte>> GetMaximumShadowAsync();
        Task<AcknowledgeEvent<byte>> GetMaximumShadowAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetMaximumShadowAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetMaximumShadowAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetMinimumShadow(out byte data);
        Task<AcknowledgeEvent<byte>> GetMinimumShadowAsync();
        Task<AcknowledgeEvent<byte>> GetMinimumShadowAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetMinimumShadowAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetMinimumShadowAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetMouseDataEnable(out bool data);
        Task<AcknowledgeEvent<bool>> GetMouseDataEnableAsync();
        Task<AcknowledgeEvent<bool>> GetMouseDataEnableAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<bool>> GetMouseDataEnableAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<bool>> GetMouseDataEnableAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetMouseDeadband(out byte data);
        Task<AcknowledgeEvent<byte>> GetMouseDeadbandAsync();
        Task<AcknowledgeEvent<byte>> GetMouseDeadbandAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetMouseDeadbandAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetMouseDeadbandAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// GetMouseMode yields the same MouseMode type that SetMouseMode accepts, so a value read
        /// here can be written back as it is.
        /// </summary>
        AcknowledgeState GetMouseMode(out MouseMode data);
        Task<AcknowledgeEvent<MouseMode>> GetMouseModeAsync();
        Task<AcknowledgeEvent<MouseMode>> GetMouseModeAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<MouseMode>> GetMouseModeAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<MouseMode>> GetMouseModeAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetMouseMoveTrackModeEnable(out bool data);
        Task<AcknowledgeEvent<bool>> GetMouseMoveTrackModeEnableAsync();
        Task<AcknowledgeEvent<bool>> GetMouseMoveTrackModeEnableAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<bool>> GetMouseMoveTrackModeEnableAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<bool>> GetMouseMoveTrackModeEnableAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetMousePipeEnable(out bool data);
        Task<AcknowledgeEvent<bool>> GetMousePipeEnableAsync();
        Task<AcknowledgeEvent<bool>> GetMousePipeEnableAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<bool>> GetMousePipeEnableAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<bool>> GetMousePipeEnableAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetMouseRightClickEnable(out bool data);
        Task<AcknowledgeEvent<bool>> GetMouseRightClickEnableAsync();
        Task<AcknowledgeEvent<bool>> GetMouseRightClickEnableAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<bool>> GetMouseRightClickEnableAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<bool>> GetMouseRightClickEnableAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetMouseRightClickSensitivity(out byte data);
        Task<AcknowledgeEvent<byte>> GetMouseRightClickSensitivityAsync();
        Task<AcknowledgeEvent<byte>> GetMouseRightClickSensitivityAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetMouseRightClickSensitivityAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetMouseRightClickSensitivityAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetNewTouchDelay(out byte data);
        Task<AcknowledgeEvent<byte>> GetNewTouchDelayAsync();
        Task<AcknowledgeEvent<byte>> GetNewTouchDelayAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetNewTouchDelayAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetNewTouchDelayAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// GetPowerMode yields a DevicePowerMode, not the PowerModeData record returned by
        /// ReadPowerModeData. Use SetPowerMode, not WritePowerModeData, to write this value back.
        /// </summary>
        AcknowledgeState GetPowerMode(out DevicePowerMode data);
        Task<AcknowledgeEvent<DevicePowerMode>> GetPowerModeAsync();
        Task<AcknowledgeEvent<DevicePowerMode>> GetPowerModeAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<DevicePowerMode>> GetPowerModeAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<DevicePowerMode>> GetPowerModeAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetRecoverySpeed(out byte data);
        Task<AcknowledgeEvent<byte>> GetRecoverySpeedAsync();
        Task<AcknowledgeEvent<byte>> GetRecoverySpeedAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetRecoverySpeedAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetRecoverySpeedAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// GetRegionMask and GetRegionsTouchesAllowed are the only Gets that take an input, a
        /// Regions id naming the region to read. GetRegionsEnable returns a Regions value instead,
        /// so the same type serves both to select a region and as a result.
        /// </summary>
        AcknowledgeState GetRegionMask(Regions id, out ScreenMask data);
        Task<AcknowledgeEvent<ScreenMask>> GetRegionMaskAsync(Regions id);
        Task<AcknowledgeEvent<ScreenMask>> GetRegionMaskAsync(Regions id, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ScreenMask>> GetRegionMaskAsync(Regions id, int milliSecondsTimeout);
        Task<AcknowledgeEvent<ScreenMask>> GetRegionMaskAsync(Regions id, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetRegionsEnable(out Regions data);
        Task<AcknowledgeEvent<Regions>> GetRegionsEnableAsync();
        Task<AcknowledgeEvent<Regions>> GetRegionsEnableAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<Regions>> GetRegionsEnableAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<Regions>> GetRegionsEnableAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// The out parameter here is named NumAllowedTouches rather than data. That matters only
        /// for named-argument calls, such as GetRegionsTouchesAllowed(id, NumAllowedTouches: out
        /// var n).
        /// </summary>
        AcknowledgeState GetRegionsTouchesAllowed(Regions id, out byte NumAllowedTouches);
        Task<AcknowledgeEvent<byte>> GetRegionsTouchesAllowedAsync(Regions id);
        Task<AcknowledgeEvent<byte>> GetRegionsTouchesAllowedAsync(Regions id, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetRegionsTouchesAllowedAsync(Regions id, int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetRegionsTouchesAllowedAsync(Regions id, int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// GetRevisionNumber and GetSerialNumber are the only Gets that yield a string. The out
        /// string is always assigned on return, but its type allows null, so check it before use.
        /// </summary>
        AcknowledgeState GetRevisionNumber(out string data);
        Task<AcknowledgeEvent<string>> GetRevisionNumberAsync();
        Task<AcknowledgeEvent<string>> GetRevisionNumberAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<string>> GetRevisionNumberAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<string>> GetRevisionNumberAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetScreenMask(out ScreenMask data);
        Task<AcknowledgeEvent<ScreenMask>> GetScreenMaskAsync();
        Task<AcknowledgeEvent<ScreenMask>> GetScreenMaskAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ScreenMask>> GetScreenMaskAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ScreenMask>> GetScreenMaskAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// GetScreenOrientation yields the same ScreenOrientation type that SetScreenOrientation
        /// accepts, so the value read can be passed straight back.
        /// </summary>
        AcknowledgeState GetScreenOrientation(out ScreenOrientation data);
        Task<AcknowledgeEvent<ScreenOrientation>> GetScreenOrientationAsync();
        Task<AcknowledgeEvent<ScreenOrientation>> GetScreenOrientationAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ScreenOrientation>> GetScreenOrientationAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ScreenOrientation>> GetScreenOrientationAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetSeparationThreshold(out byte data);
        Task<AcknowledgeEvent<byte>> GetSeparationThresholdAsync();
        Task<AcknowledgeEvent<byte>> GetSeparationThresholdAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetSeparationThresholdAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetSeparationThresholdAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetSerialNumber(out string data);
        Task<AcknowledgeEvent<string>> GetSerialNumberAsync();
        Task<AcknowledgeEvent<string>> GetSerialNumberAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<string>> GetSerialNumberAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<string>> GetSerialNumberAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// Touch output is switched by four separate bools, data enable and pipe enable for both
        /// ShadowSense and Windows touch, each with its own Get and Set pair.
        /// </summary>
        AcknowledgeState GetShadowSenseTouchDataEnable(out bool data);
        Task<AcknowledgeEvent<bool>> GetShadowSenseTouchDataEnableAsync();
        Task<AcknowledgeEvent<bool>> GetShadowSenseTouchDataEnableAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<bool>> GetShadowSenseTouchDataEnableAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<bool>> GetShadowSenseTouchDataEnableAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetShadowSenseTouchPipeEnable(out bool data);
        Task<AcknowledgeEvent<bool>> GetShadowSenseTouchPipeEnableAsync();
        Task<AcknowledgeEvent<bool>> GetShadowSenseTouchPipeEnableAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<bool>> GetShadowSenseTouchPipeEnableAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<bool>> GetShadowSenseTouchPipeEnableAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetStylusEnable(out bool data);
        Task<AcknowledgeEvent<bool>> GetStylusEnableAsync();
        Task<AcknowledgeEvent<bool>> GetStylusEnableAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<bool>> GetStylusEnableAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<bool>> GetStylusEnableAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// Stylus filtering has four ushort area bounds, a minimum and a maximum for both the
        /// stylus and its shadow, plus the ushort palm rejection radius. Each is read and written
        /// on its own.
        /// </summary>
        AcknowledgeState GetStylusMaximumArea(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetStylusMaximumAreaAsync();
        Task<AcknowledgeEvent<ushort>> GetStylusMaximumAreaAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetStylusMaximumAreaAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetStylusMaximumAreaAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetStylusMinimumArea(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetStylusMinimumAreaAsync();
        Task<AcknowledgeEvent<ushort>> GetStylusMinimumAreaAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetStylusMinimumAreaAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetStylusMinimumAreaAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetStylusPalmRejectionRadius(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetStylusPalmRejectionRadiusAsync();
        Task<AcknowledgeEvent<ushort>> GetStylusPalmRejectionRadiusAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetStylusPalmRejectionRadiusAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetStylusPalmRejectionRadiusAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetStylusShadowMaximumArea(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetStylusShadowMaximumAreaAsync();
        Task<AcknowledgeEvent<ushort>> GetStylusShadowMaximumAreaAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetStylusShadowMaximumAreaAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetStylusShadowMaximumAreaAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetStylusShadowMinimumArea(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetStylusShadowMinimumAreaAsync();
        Task<AcknowledgeEvent<ushort>> GetStylusShadowMinimumAreaAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetStylusShadowMinimumAreaAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetStylusShadowMinimumAreaAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetStylusUpThreshold(out byte data);
        Task<AcknowledgeEvent<byte>> GetStylusUpThresholdAsync();
        Task<AcknowledgeEvent<byte>> GetStylusUpThresholdAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetStylusUpThresholdAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetStylusUpThresholdAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetTouchConfidence(out byte data);
        Task<AcknowledgeEvent<byte>> GetTouchConfidenceAsync();
        Task<AcknowledgeEvent<byte>> GetTouchConfidenceAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetTouchConfidenceAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetTouchConfidenceAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetTouchRejectEnable(out bool data);
        Task<AcknowledgeEvent<bool>> GetTouchRejectEnableAsync();
        Task<AcknowledgeEvent<bool>> GetTouchRejectEnableAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<bool>> GetTouchRejectEnableAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<bool>> GetTouchRejectEnableAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// Touch rejection has a bool enable and a ushort minimum and maximum area. Like the other
        /// area pairs, their order is not tied together by the signatures.
        /// </summary>
        AcknowledgeState GetTouchRejectMaximumArea(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetTouchRejectMaximumAreaAsync();
        Task<AcknowledgeEvent<ushort>> GetTouchRejectMaximumAreaAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetTouchRejectMaximumAreaAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetTouchRejectMaximumAreaAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetTouchRejectMinimumArea(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetTouchRejectMinimumAreaAsync();
        Task<AcknowledgeEvent<ushort>> GetTouchRejectMinimumAreaAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetTouchRejectMinimumAreaAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetTouchRejectMinimumAreaAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// GetTransform hands back object, so the caller must cast it to the runtime type it
        /// expects. A wrong cast throws InvalidCastException at run time instead of failing to
        /// compile, and a value-type result arrives boxed inside the object.
        /// </summary>
        AcknowledgeState GetTransform(out object data);
        Task<AcknowledgeEvent<object>> GetTransformAsync();
        Task<AcknowledgeEvent<object>> GetTransformAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<object>> GetTransformAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<object>> GetTransformAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// GetTransformMode returns a bool that is separate from the transform value itself.
        /// Reading both takes two calls, each with its own acknowledgement.
        /// </summary>
        AcknowledgeState GetTransformMode(out bool data);
        Task<AcknowledgeEvent<bool>> GetTransformModeAsync();
        Task<AcknowledgeEvent<bool>> GetTransformModeAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<bool>> GetTransformModeAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<bool>> GetTransformModeAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// UsbBootDelay is a byte, so 255 is the largest value it can carry. The interface states
        /// no unit for it.
        /// </summary>
        AcknowledgeState GetUsbBootDelay(out byte data);
        Task<AcknowledgeEvent<byte>> GetUsbBootDelayAsync();
        Task<AcknowledgeEvent<byte>> GetUsbBootDelayAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetUsbBootDelayAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetUsbBootDelayAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetWaterRejectAmount(out byte data);
        Task<AcknowledgeEvent<byte>> GetWaterRejectAmountAsync();
        Task<AcknowledgeEvent<byte>> GetWaterRejectAmountAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<byte>> GetWaterRejectAmountAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<byte>> GetWaterRejectAmountAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// The water reject mode is typed WaterRejectMode and the reject amount is a byte. Both are
        /// separate from the water shadow area bounds, which are ushort.
        /// </summary>
        AcknowledgeState GetWaterRejectMode(out WaterRejectMode data);
        Task<AcknowledgeEvent<WaterRejectMode>> GetWaterRejectModeAsync();
        Task<AcknowledgeEvent<WaterRejectMode>> GetWaterRejectModeAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<WaterRejectMode>> GetWaterRejectModeAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<WaterRejectMode>> GetWaterRejectModeAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetWaterShadowMaximumArea(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetWaterShadowMaximumAreaAsync();
        Task<AcknowledgeEvent<ushort>> GetWaterShadowMaximumAreaAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetWaterShadowMaximumAreaAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetWaterShadowMaximumAreaAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetWaterShadowMinimumArea(out ushort data);
        Task<AcknowledgeEvent<ushort>> GetWaterShadowMinimumAreaAsync();
        Task<AcknowledgeEvent<ushort>> GetWaterShadowMinimumAreaAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<ushort>> GetWaterShadowMinimumAreaAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<ushort>> GetWaterShadowMinimumAreaAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetWindowsTouchDataEnable(out bool data);
        Task<AcknowledgeEvent<bool>> GetWindowsTouchDataEnableAsync();
        Task<AcknowledgeEvent<bool>> GetWindowsTouchDataEnableAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<bool>> GetWindowsTouchDataEnableAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<bool>> GetWindowsTouchDataEnableAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState GetWindowsTouchPipeEnable(out bool data);
        Task<AcknowledgeEvent<bool>> GetWindowsTouchPipeEnableAsync();
        Task<AcknowledgeEvent<bool>> GetWindowsTouchPipeEnableAsync(System.Threading.CancellationToken token);
        Task<AcknowledgeEvent<bool>> GetWindowsTouchPipeEnableAsync(int milliSecondsTimeout);
        Task<AcknowledgeEvent<bool>> GetWindowsTouchPipeEnableAsync(int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion

        #region Set functions

        /// <summary>
        /// Each Set takes the new value first, in the same type its Get returns. A wider number
        /// needs an explicit cast, and in the default unchecked context (byte)300 silently becomes
        /// 44, so check the range before casting.
        /// </summary>
        AcknowledgeState SetActiveModeFrameTime(byte data);
        Task<AcknowledgeEvent> SetActiveModeFrameTimeAsync(byte data);
        Task<AcknowledgeEvent> SetActiveModeFrameTimeAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetActiveModeFrameTimeAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetActiveModeFrameTimeAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetActiveModeLedBrightness(byte data);
        Task<AcknowledgeEvent> SetActiveModeLedBrightnessAsync(byte data);
        Task<AcknowledgeEvent> SetActiveModeLedBrightnessAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetActiveModeLedBrightnessAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetActiveModeLedBrightnessAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetCalibrationPeriod(byte data);
        Task<AcknowledgeEvent> SetCalibrationPeriodAsync(byte data);
        Task<AcknowledgeEvent> SetCalibrationPeriodAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetCalibrationPeriodAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetCalibrationPeriodAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// Because a bool setter takes exactly the type its Get yields, a state read before a
        /// change can be restored later by passing the saved value back.
        /// </summary>
        AcknowledgeState SetEraserEnable(bool data);
        Task<AcknowledgeEvent> SetEraserEnableAsync(bool data);
        Task<AcknowledgeEvent> SetEraserEnableAsync(bool data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetEraserEnableAsync(bool data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetEraserEnableAsync(bool data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// For ushort setters, an area computed as an int must be checked against 65535 before the
        /// cast, because in unchecked code (ushort)70000 wraps to 4464.
        /// </summary>
        AcknowledgeState SetEraserMaximumArea(ushort data);
        Task<AcknowledgeEvent> SetEraserMaximumAreaAsync(ushort data);
        Task<AcknowledgeEvent> SetEraserMaximumAreaAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetEraserMaximumAreaAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetEraserMaximumAreaAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetEraserMinimumArea(ushort data);
        Task<AcknowledgeEvent> SetEraserMinimumAreaAsync(ushort data);
        Task<AcknowledgeEvent> SetEraserMinimumAreaAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetEraserMinimumAreaAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetEraserMinimumAreaAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetEraserShadowMaximumArea(ushort data);
        Task<AcknowledgeEvent> SetEraserShadowMaximumAreaAsync(ushort data);
        Task<AcknowledgeEvent> SetEraserShadowMaximumAreaAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetEraserShadowMaximumAreaAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetEraserShadowMaximumAreaAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetEraserShadowMinimumArea(ushort data);
        Task<AcknowledgeEvent> SetEraserShadowMinimumAreaAsync(ushort data);
        Task<AcknowledgeEvent> SetEraserShadowMinimumAreaAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetEraserShadowMinimumAreaAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetEraserShadowMinimumAreaAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetFilterDepth(byte data);
        Task<AcknowledgeEvent> SetFilterDepthAsync(byte data);
        Task<AcknowledgeEvent> SetFilterDepthAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetFilterDepthAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetFilterDepthAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetFilterSize(byte data);
        Task<AcknowledgeEvent> SetFilterSizeAsync(byte data);
        Task<AcknowledgeEvent> SetFilterSizeAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetFilterSizeAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetFilterSizeAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetHoverThreshold(byte data);
        Task<AcknowledgeEvent> SetHoverThresholdAsync(byte data);
        Task<AcknowledgeEvent> SetHoverThresholdAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetHoverThresholdAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetHoverThresholdAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// This setter takes a ushort while SetActiveModeFrameTime takes a byte. Code that writes
        /// both from one int must narrow each value to its own type.
        /// </summary>
        AcknowledgeState SetIdleModeFrameTime(ushort data);
        Task<AcknowledgeEvent> SetIdleModeFrameTimeAsync(ushort data);
        Task<AcknowledgeEvent> SetIdleModeFrameTimeAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetIdleModeFrameTimeAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetIdleModeFrameTimeAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetIdleModeLedBrightness(byte data);
        Task<AcknowledgeEvent> SetIdleModeLedBrightnessAsync(byte data);
        Task<AcknowledgeEvent> SetIdleModeLedBrightnessAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetIdleModeLedBrightnessAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetIdleModeLedBrightnessAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetIdleModeTimeUntilIdle(ushort data);
        Task<AcknowledgeEvent> SetIdleModeTimeUntilIdleAsync(ushort data);
        Task<AcknowledgeEvent> SetIdleModeTimeUntilIdleAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetIdleModeTimeUntilIdleAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetIdleModeTimeUntilIdleAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetIRFrequency(byte data);
        Task<AcknowledgeEvent> SetIRFrequencyAsync(byte data);
        Task<AcknowledgeEvent> SetIRFrequencyAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetIRFrequencyAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetIRFrequencyAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetMacTransformEnable(bool data);
        Task<AcknowledgeEvent> SetMacTransformEnableAsync(bool data);
        Task<AcknowledgeEvent> SetMacTransformEnableAsync(bool data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetMacTransformEnableAsync(bool data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetMacTransformEnableAsync(bool data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetMaximumShadow(byte data);
        Task<AcknowledgeEvent> SetMaximumShadowAsync(byte data);
        Task<AcknowledgeEvent> SetMaximumShadowAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetMaximumShadowAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetMaximumShadowAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetMinimumShadow(byte data);
        Task<AcknowledgeEvent> SetMinimumShadowAsync(byte data);
        Task<AcknowledgeEvent> SetMinimumShadowAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetMinimumShadowAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetMinimumShadowAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetMouseDataEnable(bool data);
        Task<AcknowledgeEvent> SetMouseDataEnableAsync(bool data);
        Task<AcknowledgeEvent> SetMouseDataEnableAsync(bool data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetMouseDataEnableAsync(bool data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetMouseDataEnableAsync(bool data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetMouseDeadband(byte data);
        Task<AcknowledgeEvent> SetMouseDeadbandAsync(byte data);
        Task<AcknowledgeEvent> SetMouseDeadbandAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetMouseDeadbandAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetMouseDeadbandAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// SetMouseMode takes the MouseMode type that GetMouseMode returns, so a saved setting can
        /// be restored without conversion.
        /// </summary>
        AcknowledgeState SetMouseMode(MouseMode data);
        Task<AcknowledgeEvent> SetMouseModeAsync(MouseMode data);
        Task<AcknowledgeEvent> SetMouseModeAsync(MouseMode data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetMouseModeAsync(MouseMode data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetMouseModeAsync(MouseMode data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetMouseMoveTrackModeEnable(bool data);
        Task<AcknowledgeEvent> SetMouseMoveTrackModeEnableAsync(bool data);
        Task<AcknowledgeEvent> SetMouseMoveTrackModeEnableAsync(bool data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetMouseMoveTrackModeEnableAsync(bool data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetMouseMoveTrackModeEnableAsync(bool data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetMousePipeEnable(bool data);
        Task<AcknowledgeEvent> SetMousePipeEnableAsync(bool data);
        Task<AcknowledgeEvent> SetMousePipeEnableAsync(bool data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetMousePipeEnableAsync(bool data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetMousePipeEnableAsync(bool data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetMouseRightClickEnable(bool data);
        Task<AcknowledgeEvent> SetMouseRightClickEnableAsync(bool data);
        Task<AcknowledgeEvent> SetMouseRightClickEnableAsync(bool data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetMouseRightClickEnableAsync(bool data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetMouseRightClickEnableAsync(bool data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetMouseRightClickSensitivity(byte data);
        Task<AcknowledgeEvent> SetMouseRightClickSensitivityAsync(byte data);
        Task<AcknowledgeEvent> SetMouseRightClickSensitivityAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetMouseRightClickSensitivityAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetMouseRightClickSensitivityAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetNewTouchDelay(byte data);
        Task<AcknowledgeEvent> SetNewTouchDelayAsync(byte data);
        Task<AcknowledgeEvent> SetNewTouchDelayAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetNewTouchDelayAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetNewTouchDelayAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// SetPowerMode takes a DevicePowerMode. The PowerModeData record goes through
        /// WritePowerModeData instead, and the two members cannot take each other's argument.
        /// </summary>
        AcknowledgeState SetPowerMode(DevicePowerMode data);
        Task<AcknowledgeEvent> SetPowerModeAsync(DevicePowerMode data);
        Task<AcknowledgeEvent> SetPowerModeAsync(DevicePowerMode data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetPowerModeAsync(DevicePowerMode data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetPowerModeAsync(DevicePowerMode data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetRecoverySpeed(byte data);
        Task<AcknowledgeEvent> SetRecoverySpeedAsync(byte data);
        Task<AcknowledgeEvent> SetRecoverySpeedAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetRecoverySpeedAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetRecoverySpeedAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// SetRegionMask takes a Regions id and a ScreenMask, and the id selects the region
        /// written, as it does in GetRegionMask. SetScreenMask writes a ScreenMask with no region
        /// argument.
        /// </summary>
        AcknowledgeState SetRegionMask(Regions id, ScreenMask data);
        Task<AcknowledgeEvent> SetRegionMaskAsync(Regions id, ScreenMask data);
        Task<AcknowledgeEvent> SetRegionMaskAsync(Regions id, ScreenMask data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetRegionMaskAsync(Regions id, ScreenMask data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetRegionMaskAsync(Regions id, ScreenMask data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// SetRegionsEnable takes a Regions value as its data, mirroring the Regions value that
        /// GetRegionsEnable yields.
        /// </summary>
        AcknowledgeState SetRegionsEnable(Regions data);
        Task<AcknowledgeEvent> SetRegionsEnableAsync(Regions data);
        Task<AcknowledgeEvent> SetRegionsEnableAsync(Regions data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetRegionsEnableAsync(Regions data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetRegionsEnableAsync(Regions data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// The parameter names differ between the blocking and async forms: the region is named id
        /// here but data in the async overloads. A named-argument call such as
        /// SetRegionsTouchesAllowed(id: r, TouchesAllowed: 2) must change id: to data: when
        /// switched to the async form.
        /// </summary>
        AcknowledgeState SetRegionsTouchesAllowed(Regions id, byte TouchesAllowed);
        Task<AcknowledgeEvent> SetRegionsTouchesAllowedAsync(Regions data, byte TouchesAllowed);
        Task<AcknowledgeEvent> SetRegionsTouchesAllowedAsync(Regions data, byte TouchesAllowed, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetRegionsTouchesAllowedAsync(Regions data, byte TouchesAllowed, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetRegionsTouchesAllowedAsync(Regions data, byte TouchesAllowed, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetScreenMask(ScreenMask data);
        Task<AcknowledgeEvent> SetScreenMaskAsync(ScreenMask data);
        Task<AcknowledgeEvent> SetScreenMaskAsync(ScreenMask data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetScreenMaskAsync(ScreenMask data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetScreenMaskAsync(ScreenMask data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetScreenOrientation(ScreenOrientation data);
        Task<AcknowledgeEvent> SetScreenOrientationAsync(ScreenOrientation data);
        Task<AcknowledgeEvent> SetScreenOrientationAsync(ScreenOrientation data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetScreenOrientationAsync(ScreenOrientation data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetScreenOrientationAsync(ScreenOrientation data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetSeparationThreshold(byte data);
        Task<AcknowledgeEvent> SetSeparationThresholdAsync(byte data);
        Task<AcknowledgeEvent> SetSeparationThresholdAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetSeparationThresholdAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetSeparationThresholdAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// SetSerialNumber takes a plain string, so its signature places no limit on length or
        /// content, and its type accepts null.
        /// </summary>
        AcknowledgeState SetSerialNumber(string data);
        Task<AcknowledgeEvent> SetSerialNumberAsync(string data);
        Task<AcknowledgeEvent> SetSerialNumberAsync(string data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetSerialNumberAsync(string data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetSerialNumberAsync(string data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetShadowSenseTouchDataEnable(bool data);
        Task<AcknowledgeEvent> SetShadowSenseTouchDataEnableAsync(bool data);
        Task<AcknowledgeEvent> SetShadowSenseTouchDataEnableAsync(bool data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetShadowSenseTouchDataEnableAsync(bool data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetShadowSenseTouchDataEnableAsync(bool data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetShadowSenseTouchPipeEnable(bool data);
        Task<AcknowledgeEvent> SetShadowSenseTouchPipeEnableAsync(bool data);
        Task<AcknowledgeEvent> SetShadowSenseTouchPipeEnableAsync(bool data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetShadowSenseTouchPipeEnableAsync(bool data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetShadowSenseTouchPipeEnableAsync(bool data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetStylusEnable(bool data);
        Task<AcknowledgeEvent> SetStylusEnableAsync(bool data);
        Task<AcknowledgeEvent> SetStylusEnableAsync(bool data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetStylusEnableAsync(bool data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetStylusEnableAsync(bool data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetStylusMaximumArea(ushort data);
        Task<AcknowledgeEvent> SetStylusMaximumAreaAsync(ushort data);
        Task<AcknowledgeEvent> SetStylusMaximumAreaAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetStylusMaximumAreaAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetStylusMaximumAreaAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetStylusMinimumArea(ushort data);
        Task<AcknowledgeEvent> SetStylusMinimumAreaAsync(ushort data);
        Task<AcknowledgeEvent> SetStylusMinimumAreaAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetStylusMinimumAreaAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetStylusMinimumAreaAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetStylusPalmRejectionRadius(ushort data);
        Task<AcknowledgeEvent> SetStylusPalmRejectionRadiusAsync(ushort data);
        Task<AcknowledgeEvent> SetStylusPalmRejectionRadiusAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetStylusPalmRejectionRadiusAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetStylusPalmRejectionRadiusAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetStylusShadowMaximumArea(ushort data);
        Task<AcknowledgeEvent> SetStylusShadowMaximumAreaAsync(ushort data);
        Task<AcknowledgeEvent> SetStylusShadowMaximumAreaAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetStylusShadowMaximumAreaAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetStylusShadowMaximumAreaAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetStylusShadowMinimumArea(ushort data);
        Task<AcknowledgeEvent> SetStylusShadowMinimumAreaAsync(ushort data);
        Task<AcknowledgeEvent> SetStylusShadowMinimumAreaAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetStylusShadowMinimumAreaAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetStylusShadowMinimumAreaAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetStylusUpThreshold(byte data);
        Task<AcknowledgeEvent> SetStylusUpThresholdAsync(byte data);
        Task<AcknowledgeEvent> SetStylusUpThresholdAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetStylusUpThresholdAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetStylusUpThresholdAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetTouchConfidence(byte data);
        Task<AcknowledgeEvent> SetTouchConfidenceAsync(byte data);
        Task<AcknowledgeEvent> SetTouchConfidenceAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetTouchConfidenceAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetTouchConfidenceAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetTouchRejectEnable(bool data);
        Task<AcknowledgeEvent> SetTouchRejectEnableAsync(bool data);
        Task<AcknowledgeEvent> SetTouchRejectEnableAsync(bool data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetTouchRejectEnableAsync(bool data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetTouchRejectEnableAsync(bool data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetTouchRejectMaximumArea(ushort data);
        Task<AcknowledgeEvent> SetTouchRejectMaximumAreaAsync(ushort data);
        Task<AcknowledgeEvent> SetTouchRejectMaximumAreaAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetTouchRejectMaximumAreaAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetTouchRejectMaximumAreaAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetTouchRejectMinimumArea(ushort data);
        Task<AcknowledgeEvent> SetTouchRejectMinimumAreaAsync(ushort data);
        Task<AcknowledgeEvent> SetTouchRejectMinimumAreaAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetTouchRejectMinimumAreaAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetTouchRejectMinimumAreaAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// SetTransform accepts any object, so the compiler will not flag a value of the wrong
        /// type. A mismatch can show up only at run time, in the acknowledgement or as an
        /// exception, depending on the implementation.
        /// </summary>
        AcknowledgeState SetTransform(object data);
        Task<AcknowledgeEvent> SetTransformAsync(object data);
        Task<AcknowledgeEvent> SetTransformAsync(object data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetTransformAsync(object data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetTransformAsync(object data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// Writing the transform value and switching the transform mode are two separate calls,
        /// each acknowledged on its own. One can succeed while the other fails.
        /// </summary>
        AcknowledgeState SetTransformMode(bool data);
        Task<AcknowledgeEvent> SetTransformModeAsync(bool data);
        Task<AcknowledgeEvent> SetTransformModeAsync(bool data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetTransformModeAsync(bool data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetTransformModeAsync(bool data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetUsbBootDelay(byte data);
        Task<AcknowledgeEvent> SetUsbBootDelayAsync(byte data);
        Task<AcknowledgeEvent> SetUsbBootDelayAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetUsbBootDelayAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetUsbBootDelayAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetWaterRejectAmount(byte data);
        Task<AcknowledgeEvent> SetWaterRejectAmountAsync(byte data);
        Task<AcknowledgeEvent> SetWaterRejectAmountAsync(byte data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetWaterRejectAmountAsync(byte data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetWaterRejectAmountAsync(byte data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// SetWaterRejectMode takes the WaterRejectMode type returned by its Get, while the reject
        /// amount and the shadow area bounds are plain byte and ushort numbers.
        /// </summary>
        AcknowledgeState SetWaterRejectMode(WaterRejectMode data);
        Task<AcknowledgeEvent> SetWaterRejectModeAsync(WaterRejectMode data);
        Task<AcknowledgeEvent> SetWaterRejectModeAsync(WaterRejectMode data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetWaterRejectModeAsync(WaterRejectMode data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetWaterRejectModeAsync(WaterRejectMode data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetWaterShadowMaximumArea(ushort data);
        Task<AcknowledgeEvent> SetWaterShadowMaximumAreaAsync(ushort data);
        Task<AcknowledgeEvent> SetWaterShadowMaximumAreaAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetWaterShadowMaximumAreaAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetWaterShadowMaximumAreaAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetWaterShadowMinimumArea(ushort data);
        Task<AcknowledgeEvent> SetWaterShadowMinimumAreaAsync(ushort data);
        Task<AcknowledgeEvent> SetWaterShadowMinimumAreaAsync(ushort data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetWaterShadowMinimumAreaAsync(ushort data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetWaterShadowMinimumAreaAsync(ushort data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        AcknowledgeState SetWindowsTouchDataEnable(bool data);
        Task<AcknowledgeEvent> SetWindowsTouchDataEnableAsync(bool data);
        Task<AcknowledgeEvent> SetWindowsTouchDataEnableAsync(bool data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetWindowsTouchDataEnableAsync(bool data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetWindowsTouchDataEnableAsync(bool data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        /// <summary>
        /// Like every Set, this one returns only an acknowledgement: the blocking form returns
        /// AcknowledgeState, and the async forms return the non-generic AcknowledgeEvent, since
        /// nothing is read back.
        /// </summary>
        AcknowledgeState SetWindowsTouchPipeEnable(bool data);
        Task<AcknowledgeEvent> SetWindowsTouchPipeEnableAsync(bool data);
        Task<AcknowledgeEvent> SetWindowsTouchPipeEnableAsync(bool data, System.Threading.CancellationToken token);
        Task<AcknowledgeEvent> SetWindowsTouchPipeEnableAsync(bool data, int milliSecondsTimeout);
        Task<AcknowledgeEvent> SetWindowsTouchPipeEnableAsync(bool data, int milliSecondsTimeout, System.Threading.CancellationToken token);
        #endregion
    }
}
