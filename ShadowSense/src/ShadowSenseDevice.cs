/*
 * Drives one touch-sensing HID device through two handles on the same device path: one is read
 * continuously for input reports, and the other carries feature-report reads and writes. A receive
 * thread pulls raw reports into a blocking queue. A process thread drains that queue, dispatches
 * each report by its leading type field, and turns it into touches, shapes, angle frames, LED
 * deltas, camera data and setup data, which it publishes on Rx subjects. Configuration requests
 * from the public Async methods are handed as request objects to a request queue built around this
 * device, and the internal Hid* helpers supply retried feature-report calls. Some of those calls
 * wait for an acknowledge that only the process thread can deliver, when it parses a matching
 * acknowledge or setup report. OpenDeviceAsync must run before reports or requests can flow,
 * CloseDeviceAsync stops reading, then parsing, then the queue, and Dispose tears down workers,
 * subjects, logs and handles once.
 */
using HidLibrary;
using Newtonsoft.Json;
using ShadowSense.Events;
using ShadowSense.Models;
using ShadowSense.Parsers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Xml.Linq;

namespace ShadowSense
{
    /// <summary>
    /// The parse state held in the fields below (frame counters, LED state, collection objects and
    /// the touch and shape dictionaries) is written by the process thread, because ParseReport is
    /// called only from ProcessReport. The EnableAngleData and EnableLedData setters also reset
    /// part of that state from the caller's thread. The three acknowledge slots are the handoff
    /// between request tasks, which store a signal, and the process thread, which completes it.
    /// </summary>
    class ShadowSenseDevice : ShadowSenseDeviceShell, IShadowSenseDevice
    {
        /* TIMEOUT:
         * Task calls with the Task.WhenAny Timeout() method are used with the following timeout values, with the 
         * intent to prevent deadlock/starvation.
         * They are done with delay of minimum of 150 milliseconds up to 200 milliseconds.
         * 
         * RETRY:
         * Task calls with a retryCount are concieved to retry a real delivery of the data packet in question to
         * the ShadowSense device in question, these should also mean a higher chance of a responce from the device
         * in question. In our tests with 10 retries, we have observed a return of Ok from the device as low as
         * 1 to 3 retries, but have also seen it deep at 10 retries when the device is busy.
         * 
         * TIMINGS:
         * There are many small waiting times written into the retries, these are meant to give the device some more
         * room in it's iternal processor or the time for Windows to gain control of the real-time behaviour involved.
         * 
         * SHARE DEVICE:
         * When writing data to the ShadowSense device, the FASTWRITE method when using the HidEasyApi, is more prone
         * to semi-ok communication, resulting in the device reporting an other data package, which in the end results
         * in not receiving an acknowledge packet. For that reason we opted for the Native call method FEATUREWRITE,
         * with a retry functionality build into the HidEasyApi dll. By choosing a retry functionality we can make
         * the number of retries higher than our default of 10, the nativecall uses 3 maximum number of retries, but allows
         * for a custom setting to up this in a binary version we are not interested in. Our solution for the retry
         * handling has thus been to call the FASTWRITE with a retry mechanism of our own, thus emulating the Native
         * FEATUREWRITE retry...
         */

        #region CONST
        private const int BYTES_IN_TAN_ANGLE = 4;
        /// <summary>
        /// Each angle blob holds one entry angle and one exit angle. The value multiplies blob
        /// counts for the angle log's count column and sets how many 32-bit tangents
        /// ParseNVISAngleData reads per blob.
        /// </summary>
        private const int ANGLES_PER_BLOB = 2;
        /// <summary>
        /// An NVIS packet always carries this many blob records for its sensor. Each record is
        /// ANGLES_PER_BLOB Int32 tangents, so 6 × 2 × 4 = 48 bytes come before the Int32 sensor id.
        /// </summary>
        private const int NVIS_BLOBS_PER_SENSOR = 6;
        private const int STARTING_INDEX = 0;
        /// <summary>
        /// Number of touch slots in one touch report. ParseTouchReport reads exactly this many x, y
        /// and width triples per report, and it is also the lower bound for touchCount.
        /// </summary>
        internal const int USBTOUCH_NUMPKTS_LEGACY = 10;
        /// <summary>
        /// Index of the byte that ParseTouchReport reads the touch id base from.
        /// </summary>
        internal const int PACKET_LAST_BYTE = 63;
        /// <summary>
        /// Scales the byte at PACKET_LAST_BYTE into the first touch id of a report. A byte of 2
        /// gives ids 20 to 29 for the ten slots, so each report covers one block of ten ids.
        /// </summary>
        internal const int DEADBAND_MULTIPLIER = 10;
        internal const float TRANSFORM_MATRIX_MULTIPLIER = 100e+3f;
        internal const float GAIN_MULTIPLIER = 100;
        internal const float OFFSET_MULTIPLIER = 10e+3f;
        internal const int TIMEOUT = 2000;
        internal const int TIMEOUTMAX = 200;
        internal const int TIMEOUTMIN = 150;
        /// <summary>
        /// Retry count passed by every public request method except HidDetachAsync, which takes the
        /// count from its caller. It is also the default for HidWriteFeatureDataWithRetries.
        /// </summary>
        internal const int RETRYCOUNT = 10;

        /// <summary>
        /// Shared by every device instance to pick the per-attempt delay in Timeout().
        /// </summary>
        private static Random random = new Random();
        
        #endregion CONST

        #region INTERNAL CLASSES
        /// <summary>
        /// Result value of every Hid* helper. State says whether the call succeeded, failed or was
        /// cancelled. Data carries the bytes read, or the bytes written for the write helpers.
        /// Exception holds the inner exception when the underlying task faulted, and Retries
        /// reports how many extra attempts a retry loop used.
        /// </summary>
        internal struct HidDeviceAsyncCallStatus
        {
            public readonly AcknowledgeState State;
            public readonly Byte[] Data;
            public readonly Exception Exception;
            public readonly int Retries;

            /// <summary>
            /// Overloads without a retry count store 1. Retry loops pass their own counter, so a
            /// first-attempt success from a loop reports 0, while a fault or cancellation surfaced
            /// by a continuation reports 1.
            /// </summary>
            public HidDeviceAsyncCallStatus(AcknowledgeState state) : this(state, null, null, 1) { }
            public HidDeviceAsyncCallStatus(AcknowledgeState state, Byte[] data) : this(state, data, null, 1) { }
            public HidDeviceAsyncCallStatus(AcknowledgeState state, Exception exception) : this(state, null, exception, 1) { }
            public HidDeviceAsyncCallStatus(AcknowledgeState state, Byte[] data, Exception exception) : this(state, data, exception, 1) { }

            public HidDeviceAsyncCallStatus(AcknowledgeState state, int retries) : this(state, null, null, retries) { }
            public HidDeviceAsyncCallStatus(AcknowledgeState state, Byte[] data, int retries) : this(state, data, null, retries) { }
            public HidDeviceAsyncCallStatus(AcknowledgeState state, Exception exception, int retries) : this(state, null, exception, retries) { }
            public HidDeviceAsyncCallStatus(AcknowledgeState state, Byte[] data, Exception exception, int retries)
            {
                State = state;
                Data = data;
                Exception = exception;
                Retries = retries;
            }
        }

        /// <summary>
        /// This is a one-shot acknowledge slot. Only the first matching acknowledge sets its
        /// result, and later ones are ignored.
        /// </summary>
        internal class HidAcknowledgeSignal<TReturn>
        {
            /// <summary>
            /// The id that an incoming acknowledge must carry to complete this signal. It is fixed
            /// for the signal's lifetime.
            /// </summary>
            private byte acknowledgeId;
            /// <summary>
            /// Completed at most once, by CheckAndSendAcknowledge on the process thread. This class
            /// never faults or cancels it, so a signal whose id never arrives stays pending and is
            /// simply abandoned by the waiter after the timeout.
            /// </summary>
            private TaskCompletionSource<AcknowledgeEvent<TReturn>> acknowledgeEvent;

            public HidAcknowledgeSignal(byte acknowledgeId)
            {
                this.acknowledgeEvent = new TaskCompletionSource<AcknowledgeEvent<TReturn>>();
                this.acknowledgeId = acknowledgeId;
            }

            /// <summary>
            /// These read Task.Result, so they block the caller until an acknowledge arrives. The
            /// retry loops read Data only after WaitForAcknowledgeStateOk has returned true, when
            /// the result is already set and nothing blocks.
            /// </summary>
            public byte Id { get { return acknowledgeEvent.Task.Result.Id; } }
            public AcknowledgeState State { get { return acknowledgeEvent.Task.Result.State; } }
            public TReturn Data { get { return acknowledgeEvent.Task.Result.Data; } }

            /// <summary>
            /// Shorthand that records an Ok acknowledge with the default payload.
            /// </summary>
            public void CheckAndSendAcknowledge(byte acknowledgeId)
            {
                CheckAndSendAcknowledge(acknowledgeId, AcknowledgeState.Ok, default(TReturn));
            }
            public void CheckAndSendAcknowledge(byte acknowledgeId, AcknowledgeState state)
            {
                CheckAndSendAcknowledge(acknowledgeId, state, default(TReturn));
            }
            /// <summary>
            /// The full form used by the parse methods. The id is checked, and a state other than
            /// Ok is still stored, so the waiter sees it at once and returns false instead of
            /// running into the timeout.
            /// </summary>
            public void CheckAndSendAcknowledge(byte acknowledgeId, AcknowledgeState state, TReturn data)
            {
                if (acknowledgeId.Equals(this.acknowledgeId))
                {
                    // TrySetResult returns false instead of throwing when a result is already set,
                    // so a duplicate acknowledge for the same id is dropped quietly.
                    acknowledgeEvent.TrySetResult(new AcknowledgeEvent<TReturn>(acknowledgeId, state, data));
                }
            }

            public async Task<bool> WaitForAcknowledgeStateOk()
            {
                // A false result means one of three things: the timeout won, the acknowledged id
                // differed, or the state was not Ok. The signal's Task.Result properties block
                // until an acknowledge arrives.
                var task = await Task.WhenAny(acknowledgeEvent.Task, Timeout());
                // WhenAny returns whichever task finished first, and comparing it with the
                // acknowledge task tells the two outcomes apart. When the acknowledge wins, the
                // delay task keeps running and is ignored.
                if (Equals(task, acknowledgeEvent.Task))
                {
                    return
                        acknowledgeEvent.Task.Status == TaskStatus.RanToCompletion &&
                        acknowledgeEvent.Task.Result.State == AcknowledgeState.Ok &&
                        acknowledgeEvent.Task.Result.Id == acknowledgeId;
                }

                return false;
            }
        }
        #endregion INTERNAL CLASSES

        #region FIELDS/CONSTANTS
        /// <summary>
        /// Slot for the signal that HidReadInputReportWithRetriesAndAckAsync waits on.
        /// ParseSetupConfiguration completes it with acknowledge id 85 and the raw setup report.
        /// volatile makes the process thread read the signal that a request task has just stored.
        /// </summary>
        private volatile HidAcknowledgeSignal<byte[]> readInputAckEvent;
        /// <summary>
        /// Slot for read acknowledges. The read-with-ack helpers store a signal here and
        /// ParseSetupReadAck completes it. A slot holds one signal, so only the request that stored
        /// it last can be completed.
        /// </summary>
        private volatile HidAcknowledgeSignal<byte[]> readAckEvent;
        /// <summary>
        /// Slot for write acknowledges. HidWriteFeatureDataWithRetriesAndAckAsync stores a signal
        /// here and ParseSetupWriteAck completes it.
        /// </summary>
        private volatile HidAcknowledgeSignal<byte[]> writeAckEvent;
        /// <summary>
        /// False until ParseAngleData has seen a frame-number change since the last reset. While it
        /// is false, angle packets are not collected.
        /// </summary>
        bool processFrameNumber = false;
        /// <summary>
        /// Frame number of the angle frame currently being collected. Touches, shapes, LED deltas
        /// and the logs copy it as their SyncId, so those keep the last value while angle data is
        /// disabled.
        /// </summary>
        int frameCount = 0;
        /// <summary>
        /// Millisecond stamp taken when the current angle frame began. It is copied onto touches,
        /// shapes, LED deltas and log rows, with the same staleness as frameCount.
        /// </summary>
        int tick = 0;
        private enum LedDataPacketState : byte { Waiting, Start, Continue };
        /// <summary>
        /// Waiting holds until the first set boundary is seen. Start handles the packet that
        /// carries the LED counts, and Continue handles the packets that fill the rest of the set.
        /// </summary>
        LedDataPacketState ledPacketState = LedDataPacketState.Waiting;
        /// <summary>
        /// NumLeds of the LED set being filled. It is zero until a Start packet has been parsed and
        /// is not reset between sets.
        /// </summary>
        int numLed = 0;
        /// <summary>
        /// Next index in ledDelta.LedDelta to write. It is reset to 0 at every set boundary.
        /// </summary>
        int currentLedId = 0;
        /// <summary>
        /// Angle frame under construction. It is replaced by a new object after each publish.
        /// </summary>
        ShadowSenseAngle angleData = new ShadowSenseAngle();
        /// <summary>
        /// Frame number of the last angle packet, or -1 when there is no frame history.
        /// </summary>
        int previousFrameNumber = -1;
        /// <summary>
        /// LED delta set under construction. It is replaced after it is published.
        /// </summary>
        ShadowSenseLedDelta ledDelta = new ShadowSenseLedDelta();
        /// <summary>
        /// Sensor id of the LED set under construction, or -1 when there is no history.
        /// </summary>
        int previousSensorId = -1;
        /// <summary>
        /// NVIS angle set under construction. A packet with sensor id 0 replaces it with a new
        /// object.
        /// </summary>
        ShadowSenseAngle nvisBlobData = new ShadowSenseAngle();

        #endregion FIELDS

        #region BACKGROUNDMONITOR CLASS
        /// <summary>
        /// This runs one method on a dedicated background thread. Start throws if the thread is
        /// already running. Stop cancels the token and blocks until the method returns, so the
        /// method must observe the token.
        /// </summary>
        internal class BackgroundWorker : IDisposable
        {
            /// <summary>
            /// Set once by Dispose(bool), so a second Dispose does nothing.
            /// </summary>
            private bool disposed;
            /// <summary>
            /// Created by Start or StartAsync and cancelled by Stop or Dispose. The worker method
            /// has to observe its token to end.
            /// </summary>
            private CancellationTokenSource tokenSource;
            /// <summary>
            /// Set by the wrapper when the method ends. Manual reset keeps it signalled, so Stop or
            /// Dispose can wait on it even after the method has already returned.
            /// </summary>
            private EventWaitHandle stoppedEvent;
            private Thread thread;

            /// <summary>
            /// Only Stop and Dispose clear thread, so IsRunning stays true after the method has
            /// returned on its own. Stop must still be called before Start can be used again. Its
            /// wait then returns at once, because the stopped event is already set.
            /// </summary>
            public bool IsRunning { get { return thread != null; } }

            /// <summary>
            /// Start and StartAsync share the same setup. They differ only in whether the method
            /// runs directly on the thread or is awaited through Task.Run from it.
            /// </summary>
            public void Start(Action<CancellationToken> method, ThreadPriority priority = ThreadPriority.Normal)
            {
                if (method == null)
                {
                	throw new ArgumentNullException("method");
                }
                if (thread != null)
                {
                	throw new InvalidOperationException();
                }
                
                tokenSource = new CancellationTokenSource();
                // The token is new here and cannot be cancelled yet, so this check never throws.
                tokenSource.Token.ThrowIfCancellationRequested();
                stoppedEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

                thread = new Thread(() =>
                {
                    ProcessWrapper(method);
                });

                // A background thread does not keep the process alive, so a worker that was never
                // stopped does not block exit.
                thread.IsBackground = true;
                thread.Priority = priority;
                thread.Start();
            }

            public void StartAsync(Func<CancellationToken, Task> method, ThreadPriority priority = ThreadPriority.Normal)
            {
                if (method == null)
                {
                	throw new ArgumentNullException("method");
                }
                if (thread != null)
                {
                	throw new InvalidOperationException();
                }
                
                tokenSource = new CancellationTokenSource();
                tokenSource.Token.ThrowIfCancellationRequested();
                stoppedEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

                thread = new Thread(() =>
                {
                    ProcessWrapperAsync(method);
                });

                thread.IsBackground = true;
                thread.Priority = priority;
                thread.Start();
            }

            /// <summary>
            /// Blocking: it returns only once the method has ended. Calling it from the worker
            /// thread itself would wait on an event that only that thread sets after the method
            /// returns.
            /// </summary>
            public void Stop()
            {
                if (thread == null)
                {
                	throw new InvalidOperationException();
                }
                
                // The token is cancelled and the thread is waited on. Only then are the token
                // source and event disposed and the fields cleared, which lets Start or StartAsync
                // run again.
                tokenSource.Cancel();
                stoppedEvent.WaitOne();
                tokenSource.Dispose();
                tokenSource = null;

                stoppedEvent.Dispose();
                stoppedEvent = null;

                thread = null;
            }

            private void ProcessWrapperAsync(Func<CancellationToken, Task> method)
            {
                try
                {

                    // The async method runs on the thread pool, and this dedicated thread blocks
                    // until it finishes. Stop then waits for the whole async chain.
                    Task.Run(async () =>
                    {
                        await method(tokenSource.Token);
                    }).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {

                }

                // The stopped event is always set after the method returns or is cancelled. Stop
                // and Dispose wait on it. If any other exception escapes, the thread dies without
                // setting it.
                if (stoppedEvent != null) stoppedEvent.Set();
            }

            private void ProcessWrapper(Action<CancellationToken> method)
            {
                try
                {
                    // The method runs directly on the dedicated thread. A cancellation exception
                    // ends it normally, while any other exception ends the thread before the event
                    // is set.
                    method(tokenSource.Token);
                }
                catch (OperationCanceledException)
                {

                }

                if (stoppedEvent != null) stoppedEvent.Set();
            }

            /// <summary>
            /// Unlike Stop, this works whether or not the worker was started, because each step
            /// checks for null. When a method is running, it is cancelled and waited for before the
            /// handles are released.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!this.disposed)
                {
                    if (disposing)
                    {
                        if (tokenSource != null)
                            tokenSource.Cancel();
                        if (stoppedEvent != null)
                            stoppedEvent.WaitOne();
                        if (tokenSource != null)
                            tokenSource.Dispose();
                        tokenSource = null;

                        if (stoppedEvent != null)
                            stoppedEvent.Dispose();
                        stoppedEvent = null;

                        thread = null;
                    }

                    this.disposed = true;
                }
            }

            /// <summary>
            /// The finalizer passes false, which only marks the object disposed. It does not touch
            /// the thread, token source or event.
            /// </summary>
            ~BackgroundWorker()
            {
                Dispose(false);
            }

            /// <summary>
            /// GC.SuppressFinalize skips the finalizer once cleanup has run.
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
        #endregion BACKGROUNDMONITOR CLASS

        #region GENERICS
        /// <summary>
        /// Guards Dispose only, so concurrent Dispose calls run the teardown once.
        /// </summary>
        private object lockGuard = new object();
        #endregion GENERICS

        #region TASKS/THREADS
        /// <summary>
        /// Runs ReadReport at above-normal priority and fills the process queue.
        /// </summary>
        BackgroundWorker receiveWorker = new BackgroundWorker();
        /// <summary>
        /// Runs ProcessReport, the only caller of ParseReport, so all parse state is handled on
        /// this thread.
        /// </summary>
        BackgroundWorker processWorker = new BackgroundWorker();
        #endregion TASKS/THREADS

        #region FIELDS
        /// <summary>
        /// Set at the end of the guarded block in Dispose.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Passed to each log constructor when that log is first needed.
        /// </summary>
        private string applicationPath;

        /// <summary>
        /// Handle given to the constructor. The receive thread reads input reports through it.
        /// </summary>
        private HidFastReadDevice readDevice;
        /// <summary>
        /// Second handle on the same device path, created and opened in OpenDeviceAsync. All
        /// feature-report reads and writes go through it.
        /// </summary>
        private HidFastReadDevice writeDevice;

        /// <summary>
        /// Filled in place by setup, revision and status reports. The same instance is emitted
        /// every time and returned by GetConfiguration.
        /// </summary>
        private DeviceConfiguration deviceConfiguration;
        /// <summary>
        /// Replaced when a sensor-positions packet has its first-packet flag set. Otherwise later
        /// packets fill the existing container.
        /// </summary>
        private ShadowSenseSensorPositions sensorPositions;
        /// <summary>
        /// Created and owned by ProcessReport, and null whenever the process thread is not running.
        /// </summary>
        private BlockingCollection<Byte[]> processQueue;
        private ShadowSenseApiRequestQueue featureReportQueue;

        /// <summary>
        /// Plain subjects only reach subscribers that are attached at the time of OnNext. All of
        /// them are fed from the process thread.
        /// </summary>
        private Subject<DeviceConfiguration> deviceConfigurationObservable;
        private Subject<DeviceConfiguration> revisionNumberObservable;
        private Subject<ShadowSenseAngle> shadowSenseAngleObservable;
        private Subject<ShadowSenseTouch> shadowSenseTouchObservable;
        private Subject<ShadowSenseTouchFrame> shadowSenseTouchFrameObservable;
        private Subject<ShadowSenseShape> shadowSenseShapeObservable;
        private Subject<PhysicalSize> physicalSizeObservable;
        private Subject<Camera> cameraSetupObservable;
        private Subject<CalibrationStatus> calibrationStatusObservable;
        private Subject<DeviceConfiguration> sensorStatusObservable;
        private Subject<ShadowSenseLedDelta> shadowSenseLedDeltaObservable;
        /// <summary>
        /// Behavior subjects seeded with null. A new subscriber receives null first, or the last
        /// set published.
        /// </summary>
        private BehaviorSubject<ShadowSenseSensorPositions> sensorPositionsObservable;
        private BehaviorSubject<ShadowSenseAngle> shadowSenseNVISAngleObservable;
        private Subject<ResponseData> comStatusObservable;

        private ShadowSensePositionLog positionLog;
        private ShadowSenseAngleLog angleLog;
        private ShadowSenseDebugAngleLog angleDebugLog;
        private ShadowSenseRawDataLog rawDataLog;
        private ShadowSenseLedDataLog ledLog;
        private ShadowSenseShapeDataLog shapeLog;

        /// <summary>
        /// Touches currently down, keyed by touch id. An entry is added on the first slot with data
        /// and removed when the slot reports all 0xFFF.
        /// </summary>
        private readonly Dictionary<int, ShadowSenseTouch> touches = new Dictionary<int, ShadowSenseTouch>();
        /// <summary>
        /// Shapes of touches currently down, keyed by touch id. An entry is removed together with
        /// its touch while shape data is enabled.
        /// </summary>
        private readonly Dictionary<int, ShadowSenseShape> shapes = new Dictionary<int, ShadowSenseShape>();

        /// <summary>
        /// Cameras from the last setup configuration report, keyed by
        /// column*CamerasPerSensorBar+camera. It stays null until one is parsed.
        /// </summary>
        private Dictionary<int, Camera> activeCameras;

        /// <summary>
        /// Checked per report by every parse method that logs, so a change takes effect on the next
        /// report of each type.
        /// </summary>
        private bool logOn = false;
        /// <summary>
        /// Each flag gates its own parse method, so a disabled stream's reports go no further than
        /// the flag check. The exception is touch reports, which are still tracked while shape data
        /// is on.
        /// </summary>
        private bool enableTouchData = true;
        private bool enableShapeData = true;
        private bool enableAngleData = true;
        private bool enableLedData = true;
        #endregion FIELDS

        #region CONSTRUCTORS
        /// <summary>
        /// Builds the subjects, reads name, version and serial through the read handle, and
        /// registers one request handler per request type. No thread or write handle is created
        /// until OpenDeviceAsync.
        /// </summary>
        public ShadowSenseDevice(HidFastReadDevice device, string applicationPath)
        {
            this.deviceConfigurationObservable = new Subject<DeviceConfiguration>();
            this.revisionNumberObservable = new Subject<DeviceConfiguration>();
            this.sensorStatusObservable = new Subject<DeviceConfiguration>();
            this.shadowSenseAngleObservable = new Subject<ShadowSenseAngle>();
            this.shadowSenseLedDeltaObservable = new Subject<ShadowSenseLedDelta>();
            this.shadowSenseTouchObservable = new Subject<ShadowSenseTouch>();
            this.shadowSenseTouchFrameObservable = new Subject<ShadowSenseTouchFrame>();
            this.shadowSenseShapeObservable = new Subject<ShadowSenseShape>();
            this.physicalSizeObservable = new Subject<PhysicalSize>();
            this.cameraSetupObservable = new Subject<Camera>();
            this.calibrationStatusObservable = new Subject<CalibrationStatus>();
            this.comStatusObservable = new Subject<ResponseData>();

            this.sensorPositionsObservable = new BehaviorSubject<ShadowSenseSensorPositions>(null);
            this.shadowSenseNVISAngleObservable = new BehaviorSubject<ShadowSenseAngle>(null);

            this.applicationPath = applicationPath;
            this.readDevice = device;
            // DevicePath is also used by OpenDeviceAsync to open the second handle.
            this.DevicePath = device.DevicePath;

            // create unconfigured device configuration object
            this.deviceConfiguration = new DeviceConfiguration();
            this.sensorPositions = new ShadowSenseSensorPositions();

            // Initial 64-byte buffer. ReadProduct and ReadSerialNumber hand back their own arrays
            // through the out parameter.
            byte[] text = new byte[64];
            // UnicodeEncoding built with the default constructor decodes little-endian UTF-16.
            var encoding = new System.Text.UnicodeEncoding();

            // Product and serial strings are UTF-16 and null-padded. Only the text before the
            // first null is kept.
            this.readDevice.ReadProduct(out text);
            String mediaName = encoding.GetString(text).Split('\0')[0];
            this.Name = ShadowSenseUtil.GetMediaName(mediaName);
            // The high byte of the HID version is the major number and the low byte is the minor.
            // For example, 0x0203 gives 2.3.
            this.Version = new ShadowSenseVersion(((device.Attributes.Version & 0xFF00) >> 8), (this.readDevice.Attributes.Version & 0xFF));

            this.readDevice.ReadSerialNumber(out text);
            this.Serial = encoding.GetString(text).Split('\0')[0];

            // The queue is given this device. The handlers below are registered with the same
            // queue, one for each read or write request type created by the public Async methods.
            this.featureReportQueue = new ShadowSenseApiRequestQueue(this);
            this.featureReportQueue.AddApiRequestHandler(new ReadCalibrationDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteCalibrationDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadCalibrationDataExRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteCalibrationDataExRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadStylusDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteStylusDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadStylusShadowsDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteStylusShadowsDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadTouchModesDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteTouchModesDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadTouchTransformDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteTouchTransformDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadWaterReportDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteWaterReportDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadRegionsMaskDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteRegionsMaskDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadPowerModeDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WritePowerModeDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadSetupDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ResetCalibrationRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadSerialNumberDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteSerialNumberDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadRevisionNumberDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteHidDetachRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadScreenMaskDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteScreenMaskDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadAuxiliaryPortDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteAuxiliaryPortDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadVirtualButtonDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteVirtualButtonDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new RebootRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteToggleDebugLEDRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadToggleDebugLEDRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new WriteComPassThroughDataRequestHandler(this.featureReportQueue));
            this.featureReportQueue.AddApiRequestHandler(new ReadComPassThroughDataRequestHandler(this.featureReportQueue));
        }
        #endregion CONSTRUCTORS

        #region PROPERTIES
        public override bool IsDisposed
        {
            get
            {
                return this.disposed;
            }
        }

        /// <summary>
        /// True only when both handles exist and are open. Connection state is not checked here,
        /// unlike in IsDeviceConnectedAndOpen.
        /// </summary>
        public override bool IsOpen
        {
            get
            {
                return this.IsDeviceOpen();
            }
        }

        public override bool LogOn
        {
            get
            {
                return logOn;
            }
            set
            {
                this.logOn = value;

                // Turning logging off closes every log at once. Turning it on opens each log
                // lazily on the next report of that type.
                if (logOn == false)
                {
                    this.SafeClose<ShadowSensePositionLog>(ref this.positionLog);
                    this.SafeClose<ShadowSenseAngleLog>(ref this.angleLog);
                    this.SafeClose<ShadowSenseRawDataLog>(ref this.rawDataLog);
                    this.SafeClose<ShadowSenseDebugAngleLog>(ref this.angleDebugLog);
                    this.SafeClose<ShadowSenseLedDataLog>(ref this.ledLog);
                    this.SafeClose<ShadowSenseShapeDataLog>(ref this.shapeLog);
                }
            }
        }

        /// <summary>
        /// Disabling touch data stops touch and frame events. Touch reports are still parsed while
        /// shape data is enabled, because shapes are matched to tracked touches.
        /// </summary>
        public override bool EnableTouchData
        {
            get
            {
                return this.enableTouchData;
            }
            set
            {
                this.enableTouchData = value;
            }
        }

        /// <summary>
        /// Shape reports, shape updates and shape removals all check this flag. While it is off,
        /// RemoveShape returns early, so shapes of touches lifted meanwhile stay in the dictionary.
        /// </summary>
        public override bool EnableShapeData
        {
            get
            {
                return this.enableShapeData;
            }
            set
            {
                this.enableShapeData = value;
            }
        }

        public override bool EnableAngleData
        {
            get
            {
                return this.enableAngleData;
            }
            set
            {
                if (this.enableAngleData != value)
                {
                    this.enableAngleData = value;
                    // Re-enabling or disabling angle data discards the frame state. The next
                    // packet then starts a fresh frame.
                    this.previousFrameNumber = -1;
                }
            }
        }

        public override bool EnableLedData
        {
            get
            {
                return this.enableLedData;
            }
            set
            {
                if (this.enableLedData != value)
                {
                    this.enableLedData = value;
                    // Toggling LED data discards the sensor state, so the next LED packet starts a
                    // new set.
                    this.previousSensorId = -1;
                }
            }
        }

        /// <summary>
        /// Emitted after each setup configuration report, always with the same configuration
        /// instance.
        /// </summary>
        public override IObservable<DeviceConfiguration> DeviceConfigurationObservable
        {
            get
            {
                return this.deviceConfigurationObservable;
            }
        }

        /// <summary>
        /// Emitted after a revision report, once each sensor bar's version has been set.
        /// </summary>
        public override IObservable<DeviceConfiguration> RevisionNumberObservable
        {
            get
            {
                return this.revisionNumberObservable;
            }
        }

        /// <summary>
        /// Emitted after a status report that carries bar statuses, power mode and motion data.
        /// </summary>
        public override IObservable<DeviceConfiguration> SensorStatusObservable
        {
            get
            {
                return this.sensorStatusObservable;
            }
        }

        /// <summary>
        /// Emits one ShadowSenseAngle per completed angle frame. A new object is allocated after
        /// each emission.
        /// </summary>
        public override IObservable<ShadowSenseAngle> AngleReportObservable
        {
            get
            {
                return this.shadowSenseAngleObservable;
            }
        }

        /// <summary>
        /// Emits one LED delta per completed set, when the packet that closes the set arrives.
        /// </summary>
        public override IObservable<ShadowSenseLedDelta> LedDeltaReportObservable
        {
            get
            {
                return this.shadowSenseLedDeltaObservable;
            }
        }

        /// <summary>
        /// Emits a clone of the tracked touch for every down, move or up found in a touch report.
        /// </summary>
        public override IObservable<ShadowSenseTouch> TouchReportObservable
        {
            get
            {
                return this.shadowSenseTouchObservable;
            }
        }

        /// <summary>
        /// Emits the clones from one touch report together, and only when the report produced at
        /// least one event.
        /// </summary>
        public override IObservable<ShadowSenseTouchFrame> TouchFrameReportObservable
        {
            get
            {
                return this.shadowSenseTouchFrameObservable;
            }
        }
        
        /// <summary>
        /// Emits the stored shape instances, so an emitted shape may later be changed by further
        /// reports for the same touch.
        /// </summary>
        public override IObservable<ShadowSenseShape> ShapeReportObservable
        {
            get
            {
                return this.shadowSenseShapeObservable;
            }
        }

        public override IObservable<PhysicalSize> PhysicalSizeObservable
        {
            get
            {
                return this.physicalSizeObservable;
            }
        }

        /// <summary>
        /// Emits a camera each time one of its setup packets is parsed and the camera reports all
        /// of its LEDs present.
        /// </summary>
        public override IObservable<Camera> CameraSetupObservable
        {
            get
            {
                return this.cameraSetupObservable;
            }
        }

        /// <summary>
        /// Emits on every status report.
        /// </summary>
        public override IObservable<CalibrationStatus> CalibrationStatusObservable
        {
            get
            {
                return this.calibrationStatusObservable;
            }
        }

        /// <summary>
        /// Emits the response of each com pass-through status report.
        /// </summary>
        public override IObservable<ResponseData> ComStatusObservable { 
            get {
                return this.comStatusObservable;
            }
        }

        /// <summary>
        /// Replays the last published sensor positions, or null, to each new subscriber.
        /// </summary>
        public override IObservable<ShadowSenseSensorPositions> SensorPositionsObservable
        {
            get
            {
                return this.sensorPositionsObservable;
            }
        }

        /// <summary>
        /// Replays the last published NVIS angle set, or null, to each new subscriber.
        /// </summary>
        public override IObservable<ShadowSenseAngle> NVISAngleObservable
        {
            get
            {
                return this.shadowSenseNVISAngleObservable;
            }
        }
        #endregion PROPERTIES

        #region ASYNC METHODS
        /// <summary>
        /// Each step is skipped when it is already done, so calling it again after a partial
        /// failure resumes where it stopped. Any exception yields false, and the steps that
        /// succeeded are left in place.
        /// </summary>
        public override Task<bool> OpenDeviceAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    if (!this.readDevice.IsOpen)
                    {
                        // We must first open the device for reading
                        this.readDevice.OpenDevice();
                    }

                    // The enumerator is used only to look up a second handle on the same device
                    // path.
                    HidFastReadEnumerator hidEnumerator = new HidFastReadEnumerator();

                    // In case the writedevice hasn't been created, we create it here
                    if (null == this.writeDevice)
                    {
                        this.writeDevice = (HidFastReadDevice)hidEnumerator.GetDevice(this.readDevice.DevicePath);
                    }

                    if (!this.writeDevice.IsOpen)
                    {
                        // We must open the write device for READ/WRITE from/to feature reports
                        // only using the overload below is a possibility in HidLibrary
                        this.writeDevice.OpenDevice(DeviceMode.Overlapped, DeviceMode.Overlapped, ShareMode.ShareRead | ShareMode.ShareWrite);
                    }

                    // The queue is started before the workers, so requests can be queued once this
                    // method reports success.
                    if (!this.featureReportQueue.IsRunning)
                    {
                        // We must (re)start the request queue 
                        this.featureReportQueue.Start();
                    }

                    // The process worker starts before the receive worker so the queue exists
                    // before reads begin. Reads that arrive before it is created are dropped.
                    if (!this.processWorker.IsRunning)
                    {
                        //Start BackgroundWorker to process input reports
                        this.processWorker.Start((token) =>
                        {
                            this.ProcessReport(token);
                        }, ThreadPriority.Normal);
                    }

                    if (!this.receiveWorker.IsRunning)
                    {
                        //Start BackgroundWorker to receive input reports
                        this.receiveWorker.Start((token) =>
                        {
                            this.ReadReport(this.readDevice, token);
                        }, ThreadPriority.AboveNormal);
                    }

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Every exception is swallowed, so a failure in one step skips the later steps without
        /// telling the caller. Because Stop clears each worker's state, OpenDeviceAsync can start
        /// the workers again afterwards.
        /// </summary>
        public override Task CloseDeviceAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    // Shutdown runs in this order: stop reading, then stop processing, then the
                    // request queue, then close logs and handles. This way nothing is using a
                    // handle when it is closed.
                    if (null != this.receiveWorker && this.receiveWorker.IsRunning)
                    {
                        this.receiveWorker.Stop();
                    }

                    if (null != this.processWorker && this.processWorker.IsRunning)
                    {
                        this.processWorker.Stop();
                    }

                    // The request queue is stopped only after parsing has ended, so no acknowledge
                    // can reach a request after this point.
                    if (null != this.featureReportQueue && this.featureReportQueue.IsRunning)
                    {
                        this.featureReportQueue.Stop();
                    }

                    this.SafeClose<ShadowSensePositionLog>(ref this.positionLog);
                    this.SafeClose<ShadowSenseAngleLog>(ref this.angleLog);
                    this.SafeClose<ShadowSenseRawDataLog>(ref this.rawDataLog);
                    this.SafeClose<ShadowSenseDebugAngleLog>(ref this.angleDebugLog);
                    this.SafeClose<ShadowSenseLedDataLog>(ref this.ledLog);
                    this.SafeClose<ShadowSenseShapeDataLog>(ref this.shapeLog);

                    if (null != this.writeDevice && this.writeDevice.IsOpen)
                    {
                        this.writeDevice.CloseDevice();
                    }

                    if (null != this.readDevice && this.readDevice.IsOpen)
                    {
                        this.readDevice.CloseDevice();
                    }
                }
                catch (Exception) { }
            });
        }
        #endregion ASYNC METHODS

        #region PRIVATE METHODS
        /// <summary>
        /// Backs IsOpen and does not look at the connection flag.
        /// </summary>
        internal bool IsDeviceOpen()
        {
            if (null == this.readDevice || null == this.writeDevice ||
                !this.readDevice.IsOpen || !this.writeDevice.IsOpen)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checked by every feature-report call before the write handle is used. Only the read
        /// handle's connection flag is consulted.
        /// </summary>
        internal bool IsDeviceConnectedAndOpen()
        {
            if (null == this.readDevice || null == this.writeDevice ||
                !this.readDevice.IsOpen || !this.writeDevice.IsOpen ||
                !this.readDevice.IsConnected)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reports connection without requiring the handles to be open.
        /// </summary>
        internal bool IsDeviceConnected()
        {
            if (null == this.readDevice || null == this.writeDevice ||
                !this.readDevice.IsConnected)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the live configuration instance that the process thread updates, not a copy.
        /// </summary>
        internal DeviceConfiguration GetConfiguration()
        {
            return this.deviceConfiguration;
        }

        /// <summary>
        /// Serves as the losing side of Task.WhenAny races. The delay is not cancelled when the
        /// other task wins.
        /// </summary>
        internal static Task Timeout()
        {
            // The upper bound is exclusive, so the delay is 150-199 ms. Randomising it avoids
            // retries falling into step with the device's reporting period.
            return Task.Delay(random.Next(ShadowSenseDevice.TIMEOUTMIN,ShadowSenseDevice.TIMEOUTMAX));
        }

        /// <summary>
        /// Runs the blocking ReadFeatureData on a thread-pool task. A disconnected or closed device
        /// yields Canceled with no data, and a false return yields Fail. The token only stops the
        /// task from starting; a read already in progress is not interrupted.
        /// </summary>
        internal Task<HidDeviceAsyncCallStatus> HidReadFeatureDataAsync(byte reportId, CancellationToken token)
        {
            var tcs = new TaskCompletionSource<HidDeviceAsyncCallStatus>();

            var task = Task.Factory.StartNew(() =>
            {
                AcknowledgeState state;
                byte[] data = null;

                if (IsDeviceConnectedAndOpen())
                {
                    // Feature reports go through the overlapped write handle, not the read handle
                    // that the receive thread is using.
                    var callResult = this.writeDevice.ReadFeatureData(out data, reportId);
                    state = (callResult == true) ? AcknowledgeState.Ok : AcknowledgeState.Fail;
                }
                else
                {
                    // Canceled here means the device was unavailable, not that the token fired.
                    // The retry loops stop on it in both cases.
                    state = AcknowledgeState.Canceled;
                }

                return new HidDeviceAsyncCallStatus(state, data);
            }, token);

            // Faults and cancellation are turned into a status value, so callers always get a
            // completed task and never an exception.
            task.ContinueWith(_ =>
            {
                if (task.IsFaulted)
                {
                    // A faulted task reports Fail with its inner exception, so a thrown HID error
                    // is retried by the loops like any other failure.
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, task.Exception.InnerException));
                }
                else if (task.IsCanceled)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled));
                }
                else
                {
                    tcs.TrySetResult(task.Result);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// State is set to Ok as soon as WriteFeatureData returns without throwing. Whether the
        /// device accepted the data has to be learned afterwards, from an acknowledge or from a
        /// follow-up read.
        /// </summary>
        internal Task<HidDeviceAsyncCallStatus> HidWriteFeatureDataAsync(Byte[] data, CancellationToken token)
        {
            var tcs = new TaskCompletionSource<HidDeviceAsyncCallStatus>();

            var task = Task.Factory.StartNew(() =>
            {
                AcknowledgeState state;

                if (IsDeviceConnectedAndOpen())
                {
                    this.writeDevice.WriteFeatureData(data);
                    state = AcknowledgeState.Ok;
                }
                else
                {
                    state = AcknowledgeState.Canceled;
                }

                // The data written is returned as Data, and the write helpers pass it back to
                // their callers on success.
                return new HidDeviceAsyncCallStatus(state, data);
            }, token);

            task.ContinueWith(_ =>
            {
                if (task.IsFaulted)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, task.Exception.InnerException));
                }
                else if (task.IsCanceled)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled));
                }
                else
                {
                    tcs.TrySetResult(task.Result);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Retries a plain feature read until it returns Ok or Canceled. It waits for no
        /// acknowledge and does not pause between attempts, so a read that fails quickly uses up
        /// all attempts back to back.
        /// </summary>
        internal Task<HidDeviceAsyncCallStatus> HidReadFeatureDataWithRetries(byte reportId, CancellationToken token, int retryCount)
        {
            var tcs = new TaskCompletionSource<HidDeviceAsyncCallStatus>();

            // Task.Run is given the token. If the token is already cancelled, the task is
            // cancelled before it runs and the continuation reports Canceled with Retries 1.
            var task = Task.Run(async () =>
            {
                int retry = 0;

                do
                {
                    if (token.IsCancellationRequested)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                    }

                    var status = await HidReadFeatureDataAsync(reportId, token);

                    if (status.State == AcknowledgeState.Canceled)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                    }
                    if (status.State == AcknowledgeState.Ok)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Ok, status.Data, retry);
                    }
                } while (retry++ < retryCount);

                // The do-while runs retryCount+1 attempts. retry ends one past the last counter,
                // so retry-1 reports the number of retries. For example, retryCount 10 gives 11
                // attempts and reports 10.
                return new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, retry - 1);
            }, token);

            task.ContinueWith(_ =>
            {
                if (task.IsFaulted)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, task.Exception.InnerException));
                }
                else if (task.IsCanceled)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled));
                }
                else
                {
                    tcs.TrySetResult(task.Result);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Each attempt reads the feature report and then waits up to the random timeout for a
        /// matching read acknowledge. Only the acknowledge decides success: a read that returned
        /// Fail still waits, and an Ok read without an acknowledge is retried. Data comes from the
        /// read, not from the acknowledge.
        /// </summary>
        internal Task<HidDeviceAsyncCallStatus> HidReadFeatureDataWithRetriesAndAckAsync(byte reportId, byte acknowledgeId, CancellationToken token, int retryCount)
        {
            var tcs = new TaskCompletionSource<HidDeviceAsyncCallStatus>();

            var task = Task.Run(async () =>
            {
                int retry = 0;

                do
                {
                    if (token.IsCancellationRequested)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                    }

                    // A new signal is registered before each read, and the local copy is awaited.
                    // An acknowledge that arrives for an earlier attempt then completes only that
                    // attempt's signal.
                    var readAckEventLocal = this.readAckEvent = new HidAcknowledgeSignal<byte[]>(acknowledgeId);
                    var readStatus = await HidReadFeatureDataAsync(reportId, token);

                    if (readStatus.State == AcknowledgeState.Canceled)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                    }

                    // An unanswered attempt costs 150-199 ms. With retryCount 10, the 11 attempts
                    // without any acknowledge take roughly 1.65 to 2.2 seconds in total before
                    // Fail.
                    if (await readAckEventLocal.WaitForAcknowledgeStateOk())
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Ok, readStatus.Data, retry);
                    }
                } while (retry++ < retryCount);

                return new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, retry - 1);
            }, token);

            task.ContinueWith(_ =>
            {
                // The shared signal is cleared before completion so later acknowledges are ignored
                // and the signal of the call that runs next is kept.
                this.readAckEvent = null;

                if (task.IsFaulted)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, task.Exception.InnerException));
                }
                else if (task.IsCanceled)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled));
                }
                else
                {
                    tcs.TrySetResult(task.Result);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Writes the request bytes, reads feature report 32 for the reply and waits for a matching
        /// read acknowledge. Data is the report 32 payload from the attempt whose acknowledge
        /// arrived.
        /// </summary>
        internal Task<HidDeviceAsyncCallStatus> HidReadFeatureDataWithSubIdRetriesAndAckAsync(byte[] data, byte acknowledgeId, CancellationToken token, int retryCount)
        {
            var tcs = new TaskCompletionSource<HidDeviceAsyncCallStatus>();

            var task = Task.Run(async () =>
            {
                int retry = 0;

                do
                {
                    if (token.IsCancellationRequested)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                    }

                    // The signal is registered before the write, so an acknowledge that arrives as
                    // soon as the device sees the write is not missed.
                    var readAckEventLocal = readAckEvent = new HidAcknowledgeSignal<byte[]>(acknowledgeId);

                    var writeStatus = await HidWriteFeatureDataAsync(data, token);

                    if (writeStatus.State == AcknowledgeState.Canceled)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                    }
                    else
                    {
                        // After the sub-id write, the reply is read from feature report 32.
                        var readStatus = await HidReadFeatureDataAsync(32, token);

                        if (readStatus.State == AcknowledgeState.Canceled)
                        {
                            return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                        }
                        else
                        {                            
                            if (await readAckEventLocal.WaitForAcknowledgeStateOk())
                            {
                                return new HidDeviceAsyncCallStatus(AcknowledgeState.Ok, readStatus.Data, retry);
                            }
                        }
                    }
                } while (retry++ < retryCount);

                return new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, retry - 1);
            }, token);

            task.ContinueWith(_ =>
            {
                this.readAckEvent = null;

                if (task.IsFaulted)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, task.Exception.InnerException));
                }
                else if (task.IsCanceled)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled));
                }
                else
                {
                    tcs.TrySetResult(task.Result);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Runs the same write-then-read-32 sequence without an acknowledge, so success is a report
        /// 32 read that returns Ok. Optional pauses go before the write and between the write and
        /// the read, and each HID step is raced against the random timeout.
        /// </summary>
        internal Task<HidDeviceAsyncCallStatus> HidReadFeatureDataWithSubIdRetriesAsync(byte[] data, byte acknowledgeId, CancellationToken token, int retryCount, int delayBeforeWrite, int delayAfterWrite)
        {
            var tcs = new TaskCompletionSource<HidDeviceAsyncCallStatus>();

            var task = Task.Run(async () =>
             {
                 int retry = 0;

                 do
                 {
                     if (token.IsCancellationRequested)
                     {
                         return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                     }

                     // Example: with delayBeforeWrite 10 and delayAfterWrite 20, an attempt whose
                     // write just beats its timeout and whose read then times out lasts at most
                     // about 10 + 199 + 20 + 199 = 428 ms.
                     if (delayBeforeWrite > 0)
                     {
                         await Task.Delay(delayBeforeWrite);
                     }

                     var writeStatus = HidWriteFeatureDataAsync(data, token);

                     // Each step races a random 150-200 ms delay. A hung HID call then costs one
                     // retry instead of blocking the whole loop. The call itself keeps running in
                     // the background.
                     var writeTask = await Task.WhenAny(writeStatus, Timeout());
                     // A write that loses the race, or that finishes with Fail, falls through to
                     // the next attempt without a read.
                     if (Equals(writeTask, writeStatus))
                     {
                         if (writeStatus.Status == TaskStatus.RanToCompletion)
                         {
                             if (writeStatus.Result.State == AcknowledgeState.Canceled)
                             {
                                 return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                             }
                             else if (writeStatus.Result.State == AcknowledgeState.Ok)
                             {
                                 if (delayAfterWrite > 0)
                                 {
                                     await Task.Delay(delayAfterWrite);
                                 }

                                 var readStatus = HidReadFeatureDataAsync(32, token);

                                 var taskRead = await Task.WhenAny(readStatus, Timeout());
                                 // A read that finished in time with Fail also falls through to
                                 // the next attempt, which repeats the write.
                                 if (Equals(taskRead, readStatus) && readStatus.Status == TaskStatus.RanToCompletion)
                                 {
                                     if (readStatus.Result.State == AcknowledgeState.Canceled)
                                     {
                                         return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                                     }
                                     else if (readStatus.Result.State == AcknowledgeState.Ok)
                                     {
                                         return new HidDeviceAsyncCallStatus(AcknowledgeState.Ok, readStatus.Result.Data, retry);
                                     }
                                 }
                             }
                         }
                     }
                 } while (retry++ < retryCount);

                 return new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, retry - 1);
             }, token);

            task.ContinueWith(_ =>
            {
                this.readAckEvent = null;

                if (task.IsFaulted)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, task.Exception.InnerException));
                }
                else if (task.IsCanceled)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled));
                }
                else
                {
                    tcs.TrySetResult(task.Result);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Writes the data and waits for a write acknowledge with a matching id. A write that
        /// returns Fail still waits for an acknowledge, and an Ok result returns the bytes written.
        /// </summary>
        internal Task<HidDeviceAsyncCallStatus> HidWriteFeatureDataWithRetriesAndAckAsync(byte[] data, byte acknowledgeId, CancellationToken token, int retryCount)
        {
            var tcs = new TaskCompletionSource<HidDeviceAsyncCallStatus>();

            var task = Task.Run(async () =>
            {
                int retry = 0;

                do
                {
                    if (token.IsCancellationRequested)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                    }

                    var writeAckEventLocal = writeAckEvent = new HidAcknowledgeSignal<byte[]>(acknowledgeId);
                    var writeStatus = await HidWriteFeatureDataAsync(data, token);

                    if (writeStatus.State == AcknowledgeState.Canceled)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                    }
                    else
                    {
                        if (await writeAckEventLocal.WaitForAcknowledgeStateOk())
                        {
                            return new HidDeviceAsyncCallStatus(AcknowledgeState.Ok, data, retry);
                        }
                    }
                } while (retry++ < retryCount);

                return new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, retry - 1);
            }, token);

            // The write slot is cleared whatever the outcome, so an acknowledge that arrives later
            // finds no signal and is dropped.
            task.ContinueWith(_ =>
            {
                writeAckEvent = null;

                if (task.IsFaulted)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, task.Exception.InnerException));
                }
                else if (task.IsCanceled)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled));
                }
                else
                {
                    tcs.TrySetResult(task.Result);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Retries a raced feature write until one returns Ok within the timeout, without waiting
        /// for any acknowledge. The pause after the write runs whenever the write finished in time,
        /// even when it returned Fail.
        /// </summary>
        internal Task<HidDeviceAsyncCallStatus> HidWriteFeatureDataWithRetriesAsync(byte[] data, byte acknowledgeId, CancellationToken token, int retryCount, int delayBeforeWrite, int delayAfterWrite)
        {
            var tcs = new TaskCompletionSource<HidDeviceAsyncCallStatus>();

            var task = Task.Run(async () =>
             {
                 int retry = 0;

                 do
                 {
                     if (token.IsCancellationRequested)
                     {
                         return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                     }

                     if (delayBeforeWrite > 0)
                     {
                         await Task.Delay(delayBeforeWrite);
                     }

                     var writeStatus = HidWriteFeatureDataAsync(data, token);
                     var writeTask = await Task.WhenAny(writeStatus, Timeout());
                     if (Equals(writeTask, writeStatus))
                     {
                         if (delayAfterWrite > 0)
                         {
                             await Task.Delay(delayAfterWrite);
                         }

                         if (writeStatus.Status == TaskStatus.RanToCompletion)
                         {
                             if (writeStatus.Result.State == AcknowledgeState.Canceled)
                             {
                                 return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                             }
                             else if (writeStatus.Result.State == AcknowledgeState.Ok)
                             {
                                 return new HidDeviceAsyncCallStatus(AcknowledgeState.Ok, data, retry);
                             }
                         }
                     }
                 } while (retry++ < retryCount);

                 return new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, retry - 1);
             }, token);

            task.ContinueWith(_ =>
            {
                if (task.IsFaulted)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, task.Exception.InnerException));
                }
                else if (task.IsCanceled)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled));
                }
                else
                {
                    tcs.TrySetResult(task.Result);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Writes a command and then waits for an input report instead of a feature reply.
        /// ParseSetupConfiguration completes this slot with id 85 and the raw setup report, so with
        /// that id Data is the setup report that arrives after the write.
        /// </summary>
        internal Task<HidDeviceAsyncCallStatus> HidReadInputReportWithRetriesAndAckAsync(byte[] data, byte acknowledgeId, CancellationToken token, int retryCount)
        {
            var tcs = new TaskCompletionSource<HidDeviceAsyncCallStatus>();

            var task = Task.Run(async () =>
            {
                int retry = 0;

                do
                {
                    if (token.IsCancellationRequested)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                    }

                    var readInputAckEventLocal = readInputAckEvent = new HidAcknowledgeSignal<byte[]>(acknowledgeId);
                    var writeStatus = await HidWriteFeatureDataAsync(data, token);

                    if (writeStatus.State == AcknowledgeState.Canceled)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                    }
                    else
                    {
                        if (await readInputAckEventLocal.WaitForAcknowledgeStateOk())
                        {
                            // Data is read from the signal, which is already completed at this
                            // point, so the property does not block.
                            return new HidDeviceAsyncCallStatus(AcknowledgeState.Ok, readInputAckEventLocal.Data, retry);
                        }
                    }
                } while (retry++ < retryCount);

                return new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, retry - 1);
            }, token);

            task.ContinueWith(_ =>
            {
                // Clearing the input slot afterwards stops a later setup report from completing a
                // signal that no one waits on any more.
                this.readInputAckEvent = null;

                if (task.IsFaulted)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, task.Exception.InnerException));
                }
                else if (task.IsCanceled)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled));
                }
                else
                {
                    tcs.TrySetResult(task.Result);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Writes with optional pauses and retries until a write returns Ok. Nothing is read back,
        /// and Data is the bytes written.
        /// </summary>
        internal Task<HidDeviceAsyncCallStatus> HidReadInputReportWithRetriesAsync(byte[] data, byte acknowledgeId, CancellationToken token, int retryCount, int delayBeforeWrite, int delayAfterWrite)
        {
            var tcs = new TaskCompletionSource<HidDeviceAsyncCallStatus>();

            var task = Task.Run(async () =>
            {
                int retry = 0;

                do
                {
                    if (token.IsCancellationRequested)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                    }

                    if (delayBeforeWrite > 0)
                    {
                        await Task.Delay(delayBeforeWrite);
                    }

                    var writeStatus = await HidWriteFeatureDataAsync(data, token);

                    if (writeStatus.State == AcknowledgeState.Canceled)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                    }

                    // The pause after the write runs before the state is checked, so it also runs
                    // after a failed write, ahead of the next attempt.
                    if (delayAfterWrite > 0)
                    {
                        await Task.Delay(delayAfterWrite);
                    }

                    if (writeStatus.State == AcknowledgeState.Ok)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Ok, data, retry);
                    }
                } while (retry++ < retryCount);

                return new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, retry - 1);
            }, token);

            task.ContinueWith(_ =>
            {
                if (task.IsFaulted)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, task.Exception.InnerException));
                }
                else if (task.IsCanceled)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled));
                }
                else
                {
                    tcs.TrySetResult(task.Result);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Retries a write until it returns Ok, giving each attempt up to 15 s. With the default of
        /// 10 retries, a hung write could hold the loop for about 11 × 15 = 165 s before Fail.
        /// </summary>
        internal Task<HidDeviceAsyncCallStatus> HidWriteFeatureDataWithRetries(Byte[] data, CancellationToken token, int retryCount = RETRYCOUNT)
        {
            var tcs = new TaskCompletionSource<HidDeviceAsyncCallStatus>();

            var task = Task.Run(async () =>
            {
                int retry = 0;

                do
                {
                    if (token.IsCancellationRequested)
                    {
                        return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                    }

                    var writeStatus = HidWriteFeatureDataAsync(data, token);
                    // A plain write waits up to 15 s per attempt rather than the short random
                    // timeout.
                    var writeTask = await Task.WhenAny(writeStatus, Task.Delay(15000));
                    if (Equals(writeTask, writeStatus))
                    {
                        if (writeStatus.Status == TaskStatus.RanToCompletion)
                        {
                            if (writeStatus.Result.State == AcknowledgeState.Canceled)
                            {
                                return new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled, retry);
                            }
                            else if (writeStatus.Result.State == AcknowledgeState.Ok)
                            {
                                return new HidDeviceAsyncCallStatus(AcknowledgeState.Ok, data, retry);
                            }
                        }
                    }
                } while (retry++ < retryCount);

                return new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, retry - 1);
            }, token);

            task.ContinueWith(_ =>
            {
                if (task.IsFaulted)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Fail, task.Exception.InnerException));
                }
                else if (task.IsCanceled)
                {
                    tcs.SetResult(new HidDeviceAsyncCallStatus(AcknowledgeState.Canceled));
                }
                else
                {
                    tcs.TrySetResult(task.Result);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Every public request method follows this shape. It builds a request with the token and
        /// retry count, hands it to the request queue, and then blocks a pool thread in
        /// TryGetResult for up to milliSecondsTimeout. When no result arrives, an event is built
        /// from the report type and the request's own status.
        /// </summary>
        public override Task<AcknowledgeEvent<PowerModeData>> ReadPowerModeDataAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadPowerModeDataRequest(token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<PowerModeData> acknowledgeEvent;

                // On timeout or failure, an event is built from the request's own status, so the
                // caller always receives a result rather than an exception.
                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<PowerModeData>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        /// <summary>
        /// A write request carries the data object, and its result is an acknowledge without a
        /// payload.
        /// </summary>
        public override Task<AcknowledgeEvent> WritePowerModeDataAsync(PowerModeData data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WritePowerModeDataRequest(data, token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        /// <summary>
        /// The read form returns an event typed with the data it reads. On the fallback path that
        /// event holds only the report id and state.
        /// </summary>
        public override Task<AcknowledgeEvent<RegionsMaskData>> ReadRegionsMaskDataAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadRegionsMaskDataRequest(token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<RegionsMaskData> acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<RegionsMaskData>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent> WriteRegionsMaskDataAsync(RegionsMaskData data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WriteRegionsMaskDataRequest(data, token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent<ScreenMaskData>> ReadScreenMaskDataAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadScreenMaskDataRequest(token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<ScreenMaskData> acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<ScreenMaskData>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent> WriteScreenMaskDataAsync(ScreenMaskData data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WriteScreenMaskDataRequest(data, token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent<StylusData>> ReadStylusDataAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadStylusDataRequest(token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<StylusData> acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<StylusData>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent> WriteStylusDataAsync(StylusData data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WriteStylusDataRequest(data, token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent<StylusShadowsData>> ReadStylusShadowsDataAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadStylusShadowsDataRequest(token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<StylusShadowsData> acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<StylusShadowsData>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent> WriteStylusShadowsDataAsync(StylusShadowsData data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WriteStylusShadowsDataRequest(data, token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent<TouchModesData>> ReadTouchModesDataAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadTouchModesDataRequest(token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<TouchModesData> acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<TouchModesData>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent> WriteTouchModesDataAsync(TouchModesData data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WriteTouchModesDataRequest(data, token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent<TouchTransformData>> ReadTouchTransformDataAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadTouchTransformDataRequest(token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<TouchTransformData> acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<TouchTransformData>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent> WriteTouchTransformDataAsync(TouchTransformData data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WriteTouchTransformDataRequest(data, token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent<WaterReportData>> ReadWaterReportDataAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadWaterReportDataRequest(token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<WaterReportData> acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<WaterReportData>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent> WriteWaterReportDataAsync(WaterReportData data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WriteWaterReportDataRequest(data, token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        /// <summary>
        /// The whole list of virtual buttons goes into one request and is acknowledged as one.
        /// </summary>
        public override Task<AcknowledgeEvent> WriteVirtualButtonDataAsync(List<VirtualButtonData> data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WriteVirtualButtonDataRequest(data, token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent> WriteAuxiliaryPortDataAsync(AuxiliaryPortData data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WriteAuxiliaryPortDataRequest(data, token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent<AuxiliaryPortData>> ReadAuxiliaryPortDataAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadAuxiliaryPortDataRequest(token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<AuxiliaryPortData> acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<AuxiliaryPortData>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent<SerialNumberData>> ReadSerialNumberDataAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadSerialNumberDataRequest(token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<SerialNumberData> acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<SerialNumberData>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent> WriteSerialNumberDataAsync(SerialNumberData data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WriteSerialNumberDataRequest(data, token, RETRYCOUNT);
                this.featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;
                
                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        /// <summary>
        /// Reboot has no data and goes through the same queue path. The caller sees whatever state
        /// the request reached before the timeout.
        /// </summary>
        public override Task<AcknowledgeEvent> RebootAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new RebootRequest(token, RETRYCOUNT);
                featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent> ResetCalibrationAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ResetCalibrationRequest(token, RETRYCOUNT);
                featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        /// <summary>
        /// The only request method that takes its retry count from the caller. The slave id is
        /// passed straight into the request.
        /// </summary>
        public override Task<AcknowledgeEvent> HidDetachAsync(short slaveId, int milliSecondsTimeout, CancellationToken token, int retryCount)
        {
            return Task.Run(() =>
            {
                var request = new WriteHidDetachRequest(slaveId, token, retryCount);
                featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        /// <summary>
        /// The setup-data request returns the device configuration type as its result.
        /// </summary>
        public override Task<AcknowledgeEvent<DeviceConfiguration>> RequestSetupDataAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadSetupDataRequest(token, RETRYCOUNT);
                featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<DeviceConfiguration> acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<DeviceConfiguration>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        /// <summary>
        /// Revision numbers are read through the request queue here. Revision reports that arrive
        /// as input reports are published separately on RevisionNumberObservable.
        /// </summary>
        public override Task<AcknowledgeEvent<RevisionNumberData>> ReadRevisionNumberDataAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadRevisionNumberDataRequest(token, RETRYCOUNT);
                featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<RevisionNumberData> acknowledgeEvent;
                
                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<RevisionNumberData>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent<CalibrationData>> ReadCalibrationDataAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadCalibrationDataRequest(token, RETRYCOUNT);
                featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<CalibrationData> acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<CalibrationData>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent> WriteCalibrationDataAsync(CalibrationData data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WriteCalibrationDataRequest(data, token, RETRYCOUNT);
                featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent<CalibrationDataEx>> ReadCalibrationDataExAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadCalibrationExRequest(token, RETRYCOUNT);
                featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<CalibrationDataEx> acknowledgeEvent;
                
                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<CalibrationDataEx>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent> WriteCalibrationDataExAsync(CalibrationDataEx data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WriteCalibrationDataExRequest(data, token, RETRYCOUNT);
                featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent> WriteToggleDebugLEDAsync(DebugLedData data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WriteToggleDebugLEDRequest(data, token, RETRYCOUNT);
                featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent<DebugLedData>> ReadToggleDebugLEDAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadToggleDebugLEDRequest(token, RETRYCOUNT);
                featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<DebugLedData> acknowledgeEvent;
                
                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<DebugLedData>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        /// <summary>
        /// The id is passed to the request together with the token and retry count. The result is a
        /// list of button entries.
        /// </summary>
        public override Task<AcknowledgeEvent<List<VirtualButtonData>>> ReadVirtualButtonDataAsync(byte id, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadVirtualButtonDataRequest(id, token, RETRYCOUNT);
                featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<List<VirtualButtonData>> acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? acknowledgeEvent : new AcknowledgeEvent<List<VirtualButtonData>>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        /// <summary>
        /// Pass-through writes use the same request path as the other writes. Responses that arrive
        /// as com status input reports are published on ComStatusObservable.
        /// </summary>
        public override Task<AcknowledgeEvent> WriteComPassThroughDataAsync(ComPassThroughData data, int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new WriteComPassThroughDataRequest(data, token, RETRYCOUNT);
                featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ? 
                    acknowledgeEvent : 
                    new AcknowledgeEvent((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }

        public override Task<AcknowledgeEvent<ComPassThroughData>> ReadComPassThroughDataAsync(int milliSecondsTimeout, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var request = new ReadComPassThroughDataRequest(token, RETRYCOUNT);
                featureReportQueue.StartProcessingRequest(request);

                AcknowledgeEvent<ComPassThroughData> acknowledgeEvent;

                return request.TryGetResult(milliSecondsTimeout, token, out acknowledgeEvent) ?
                    acknowledgeEvent : 
                    new AcknowledgeEvent<ComPassThroughData>((byte)request.ReportType, request.Status.ToAcknowledgeState());
            });
        }
        #endregion ASYNC METHODS

        #region IN/OUT STREAM METHODS
        /// <summary>
        /// Runs on the receive thread. It loops until the token is cancelled, drops failed or
        /// timed-out reads, and queues the bytes of successful reads without looking at them.
        /// </summary>
        private void ReadReport(HidFastReadDevice threadDevice, CancellationToken token)
        {
            while (true)
            {
                if (token.IsCancellationRequested) { break; }

                // The read uses a 100 ms timeout, so cancellation is noticed at least that often
                // even when the device is silent.
                var hidDeviceData = threadDevice.FastRead(100);

                // Checked again after the read, so a report read during shutdown is not queued.
                if (token.IsCancellationRequested) { break; }

                if (HidDeviceData.ReadStatus.Success == hidDeviceData.Status)
                {
                    // processQueue is null until the process worker creates it, and again after it
                    // stops. Reports read outside that window are dropped.
                    this.processQueue?.Add(hidDeviceData.Data);
                }
            }
        }

        /// <summary>
        /// Runs on the process thread. Reports are handled one at a time in arrival order, so parse
        /// state needs no locking between reports.
        /// </summary>
        private void ProcessReport(CancellationToken token)
        {
            // The queue is owned by the process thread: it is created here and disposed on exit.
            // The field is cleared afterwards so the reader stops adding to a disposed queue.
            var queue = this.processQueue = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>());
            try
            {
                // GetConsumingEnumerable blocks while the queue is empty and throws
                // OperationCanceledException when the token is cancelled, which is how Stop ends
                // this loop.
                foreach (var data in this.processQueue.GetConsumingEnumerable(token))
                {
                    try
                    {
                        // A report that fails to parse is discarded so one bad report cannot stop
                        // the consuming loop.
                        this.ParseReport(data);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The local copy is disposed rather than the field, so the queue this thread
                // created is released even if the field has changed.
                queue?.Dispose();
            }

            this.processQueue = null;
        }

        /// <summary>
        /// Reads the report type from the start of the report and dispatches to the matching
        /// parser. A report that is too short or holds out-of-range values makes the reader throw,
        /// and those exceptions become false. ProcessReport does not look at the return value.
        /// </summary>
        private bool ParseReport(byte[] report)
        {
            HidDataBufferReader reader = new HidDataBufferReader(report);

            try
            {
                // parse input report type
                InputReport inputReport;
                if (!reader.TryReadEnum(out inputReport))
                {
                    // invalid input report type
                    return false;
                }

                // A report type that parses but has no case here falls through to false.
                switch (inputReport)
                {
                    case InputReport.SetupData:
                        return this.ParseSetupData(reader, this.deviceConfiguration);
                    case InputReport.CameraData:
                        return this.ParseCameraData(reader);
                    case InputReport.TouchData:
                        return this.ParseTouchReport(reader);
                    case InputReport.ShapeData:
                        return this.ParseShapeData(reader);
                    case InputReport.AngleData:
                        return this.ParseAngleData(reader);
                    case InputReport.LedData:
                        return this.ParseLedData(reader);
                    case InputReport.NVISAngle:
                        return this.ParseNVISAngleData(reader);
                }
            }
            catch (System.IndexOutOfRangeException) { }
            catch (ArgumentException) { }
            catch (OverflowException) { }

            return false;
        }
        #endregion PRIVATE METHODS

        #region DISPOSE
        /// <summary>
        /// The whole dispose runs once under the lock. Workers are stopped before subjects and
        /// handles are disposed, so no thread emits to a disposed subject.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (this.lockGuard)
            {
                if (!this.disposed)
                {
                    this.CloseDevice();

                    // Workers are disposed after the device is closed. Disposing a worker cancels
                    // it and waits for its method, whether or not it was still running.
                    this.SafeDispose<BackgroundWorker>(ref this.receiveWorker);
                    this.SafeDispose<BackgroundWorker>(ref this.processWorker);

                    this.SafeDispose<Subject<DeviceConfiguration>>(ref this.deviceConfigurationObservable);
                    this.SafeDispose<Subject<DeviceConfiguration>>(ref this.revisionNumberObservable);
                    this.SafeDispose<Subject<ShadowSenseAngle>>(ref this.shadowSenseAngleObservable);
                    this.SafeDispose<Subject<ShadowSenseLedDelta>>(ref this.shadowSenseLedDeltaObservable);
                    this.SafeDispose<Subject<ShadowSenseTouch>>(ref this.shadowSenseTouchObservable);
                    this.SafeDispose<Subject<ShadowSenseTouchFrame>>(ref this.shadowSenseTouchFrameObservable);
                    this.SafeDispose<BehaviorSubject<ShadowSenseAngle>>(ref this.shadowSenseNVISAngleObservable);
                    this.SafeDispose<Subject<ShadowSenseShape>>(ref this.shadowSenseShapeObservable);
                    this.SafeDispose<Subject<PhysicalSize>>(ref this.physicalSizeObservable);
                    this.SafeDispose<Subject<Camera>>(ref this.cameraSetupObservable);
                    this.SafeDispose<Subject<CalibrationStatus>>(ref this.calibrationStatusObservable);
                    this.SafeDispose<Subject<DeviceConfiguration>>(ref this.sensorStatusObservable);
                    this.SafeDispose<BehaviorSubject<ShadowSenseSensorPositions>>(ref this.sensorPositionsObservable);
                    this.SafeDispose<Subject<ResponseData>>(ref this.comStatusObservable);

                    this.SafeDispose<ShadowSenseApiRequestQueue>(ref this.featureReportQueue);

                    this.SafeClose<ShadowSensePositionLog>(ref this.positionLog);
                    this.SafeClose<ShadowSenseAngleLog>(ref this.angleLog);
                    this.SafeClose<ShadowSenseRawDataLog>(ref this.rawDataLog);
                    this.SafeClose<ShadowSenseDebugAngleLog>(ref this.angleDebugLog);
                    this.SafeClose<ShadowSenseLedDataLog>(ref this.ledLog);
                    this.SafeClose<ShadowSenseShapeDataLog>(ref this.shapeLog);

                    // The handles go last, after everything that could use them has been stopped.
                    this.SafeDispose<HidFastReadDevice>(ref this.writeDevice);
                    this.SafeDispose<HidFastReadDevice>(ref this.readDevice);

                    this.disposed = true;
                }
            }

            // Called on every Dispose, outside the lock, even when the teardown above has already
            // run.
            base.Dispose(disposing);
        }
        #endregion DISPOSE

        #region PARSE METHODS
        /// <summary>
        /// Trace after a reset, with packets numbered 5, 5, 6, 6, 7. Both 5s are dropped. The first
        /// 6 marks the first boundary without publishing, and both 6s are collected. The 7
        /// publishes the 6 frame and is itself collected into the new object. A frame is therefore
        /// published only when the first packet of the next frame arrives.
        /// </summary>
        private bool ParseAngleData(HidDataBufferReader reader)
        {
            if (!this.EnableAngleData)
            {
                return false;
            }

            // The frame number sits at bytes 59-60 of the report. A change in frame number closes
            // the frame collected so far and publishes it. The first packet after a reset only
            // records the number and does not start collecting, so a frame that was only partly
            // received is never published.
            ushort incomingFrameNumber = reader.GetUInt16(59);

            // A value of -1 means there is no frame history. EnableAngleData resets it to -1, so
            // re-enabling the stream starts clean.
            if (this.previousFrameNumber == -1)
            {
                this.previousFrameNumber = incomingFrameNumber;
                this.processFrameNumber = false;
                this.frameCount = incomingFrameNumber;
                // The millisecond count is masked with int.MaxValue so it fits in a non-negative
                // int. The wrap is silent, so ticks are only comparable over short spans.
                this.tick = (int)((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) & int.MaxValue);
            }

            if (incomingFrameNumber != this.previousFrameNumber)
            {
                // processFrameNumber is false until the first frame boundary has been seen.
                // Publishing before that would emit a frame built from a partial first frame.
                if (this.processFrameNumber)
                {
                    this.angleData.SyncId = this.frameCount;
                    this.angleData.Tick = this.tick;

                    this.LogAngleData();
                    this.LogAngleDebugData();
                    this.shadowSenseAngleObservable.OnNext(this.angleData);

                    // The published instance goes to subscribers and loggers as it stands. A new
                    // instance is allocated here so that later packets never mutate an object that
                    // has already been emitted.
                    this.angleData = new ShadowSenseAngle();
                    // The new frame's number and tick are taken when the packet that closed the
                    // old frame is seen.
                    this.frameCount = incomingFrameNumber;
                    tick = (int)((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) & int.MaxValue);
                }

                this.previousFrameNumber = incomingFrameNumber;
                this.processFrameNumber = true;
            }

            // don't process packet if incoming and previous frame number is the same - packet is dropped
            if (!this.processFrameNumber)
            {
                return true;
            }
            // All fixed-offset reads use absolute positions, while ReadInt16 advances sequentially
            // from the current reader position. Reordering these calls therefore changes the
            // meaning only of the sequential reads.
            byte sensorID = reader.GetByte(58);
            // Stored on every packet, so PacketsLeft holds the counter of the last packet
            // collected for the frame.
            ushort counter = reader.GetUInt16(61);
            this.angleData.PacketsLeft = counter;
            // Sensors are created on demand by id, so a frame holds only the sensors that sent
            // packets.
            var sensor = this.angleData.GetOrCreateSensor(sensorID);

            ushort screenWidth = reader.GetUInt16(45);
            ushort screenHeight = reader.GetUInt16(47);
            // A screen width and height of 0xFFFF together mark a packet that carries blob width
            // and transparency rather than angles. It only updates blobs that an earlier angle
            // packet already created, so blobs are never created here.
            if ((screenWidth == 0xFFFF) && (screenHeight == 0xFFFF))
            {
                // This packet type sets the actual position, kept apart from the screen position
                // that angle packets set.
                sensor.ActualXPos = reader.GetInt16(53);
                sensor.ActualYPos = reader.GetInt16(55);
                for (int i = 0; i < 10; ++i)
                {
                    // Pairs are read only for slots that already hold a blob. The n-th pair in the
                    // packet therefore goes to the n-th existing blob, not to slot n.
                    var blob = sensor.GetBlob(i);
                    if (blob != null)
                    {
                        Int16 sizevalue = reader.ReadInt16();
                        Int16 transparency = reader.ReadInt16();
                        // A pair with a zero on either side is taken as an empty slot and leaves
                        // the blob unchanged.
                        if (sizevalue != 0 && transparency != 0)
                        {
                            blob.Transparency = transparency;
                            blob.BlobWidth = sizevalue;
                        }
                    }
                }
            }
            else
            {
                // Screen size is stored once per frame, so the last angle packet of the frame
                // decides it.
                this.angleData.ScreenWidth = screenWidth;
                this.angleData.ScreenHeight = screenHeight;

                sensor.ScreenXPos = reader.GetInt16(53);
                sensor.ScreenYPos = reader.GetInt16(55);
                sensor.CalcTime = reader.GetUInt16(51);
                // Uses the same bytes as the frame number, so every packet of a sensor in one
                // frame writes the same value.
                sensor.PacketNumber = reader.GetUInt16(59);
                for (int i = 0; i < 10; ++i)
                {
                    // All ten pairs are read in this packet type whichever slots are used, so slot
                    // i always takes the i-th pair.
                    Int16 entryValue = reader.ReadInt16();
                    Int16 exitValue = reader.ReadInt16();

                    // A blob slot is created only when at least one of its angles is non-zero. A
                    // pair of zeros means the slot is empty.
                    if (entryValue != 0 || exitValue != 0)
                    {
                        // Width and transparency are reset because this packet type carries none.
                        // They are refilled only if a later 0xFFFF packet for the same frame
                        // arrives.
                        var blob = sensor.GetOrCreateBlob(i);
                        blob.Transparency = 0;
                        blob.BlobWidth = 0;
                        // Values with a magnitude above 0x1922 are flagged invalid. The XOR with
                        // 0x4000 then toggles that bit back out of the stored value, so EntryAngle
                        // and ExitAngle always hold the value with that bit flipped whenever the
                        // Valid flag is false.
                        if (Math.Abs(entryValue) > 0x1922)
                        {
                            //angle is bigger than 45 degrees
                            entryValue ^= 0x4000;
                            blob.EntryValid = false;
                        }
                        else
                        {
                            blob.EntryValid = true;
                        }
                        if (Math.Abs(exitValue) > 0x1922)
                        {
                            //angle is bigger than 45 degrees
                            exitValue ^= 0x4000;
                            blob.ExitValid = false;
                        }
                        else
                        {
                            blob.ExitValid = true;
                        }
                        blob.EntryAngle = entryValue;
                        blob.ExitAngle = exitValue;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// The angle log is written as two lines per frame: the first holds angles and geometry,
        /// and the second holds blob width, transparency and actual position. Turning LogOn off
        /// closes the file on the next frame and does not delete it.
        /// </summary>
        private bool LogAngleData()
        {
            if (!this.LogOn)
            {
                if ((null != this.angleLog) && this.angleLog.IsOpen)
                {
                    this.angleLog.Close();
                }

                return false;
            }

            if (null == this.angleLog)
            {
                this.angleLog = new ShadowSenseAngleLog(this.applicationPath);
            }
            else if (!this.angleLog.IsOpen)
            {
                this.angleLog.Open();
            }

            // D4 pads to at least four digits and keeps the sign. For example, 7 is written 0007,
            // -12 is written -0012, and 12345 stays 12345.
            this.angleLog.Write($"{angleData.Tick:D4}");
            // Sensors are written in the order of the Sensors collection. Each sensor gets ten
            // slot pairs, a padding pair, and nine more fields.
            foreach (var sensor in this.angleData.Sensors)
            {
                for (int i = 0; i < 10; ++i)
                {
                    var blob = sensor.GetBlob(i);
                    if (blob != null)
                    {
                        this.angleLog.Write($",{blob.EntryAngle:D4},{blob.ExitAngle:D4}");
                    }
                    else
                    {
                        this.angleLog.Write($",{0:D4},{0:D4}");
                    }
                }
                // The trailing zero pair pads every sensor row to the same column count whether or
                // not slots are present.
                this.angleLog.Write($",{0:D4},{0:D4}");

                this.angleLog.Write($",{angleData.ScreenWidth:D4},{angleData.ScreenHeight:D4}");

                // Each blob carries two angles, so this column holds the angle count. For example,
                // 3 blobs give 6.
                this.angleLog.Write($",{(sensor.Blobs.Count * ANGLES_PER_BLOB):D4},{sensor.CalcTime:D4}");

                this.angleLog.Write($",{sensor.ScreenXPos:D4},{sensor.ScreenYPos:D4}");

                this.angleLog.Write($",{sensor.SensorId:D4}");

                this.angleLog.Write($",{sensor.PacketNumber:D4}");

                // This column is a reverse sensor index. With 4 sensors, id 0 is logged as 3 and
                // id 3 as 0. It assumes ids run densely from 0 to Count-1.
                this.angleLog.Write($",{(this.angleData.Sensors.Count - sensor.SensorId - 1):D4}");
            }
            this.angleLog.WriteLine();

            // The second row repeats the layout with width and transparency in place of angles and
            // -1 placeholders in place of screen size, so the two rows line up column for column.
            this.angleLog.Write($"{angleData.Tick:D4}");
            foreach (var sensor in this.angleData.Sensors)
            {
                for (int i = 0; i < 10; ++i)
                {
                    var blob = sensor.GetBlob(i);
                    if (blob != null)
                    {
                        this.angleLog.Write($",{blob.BlobWidth:D4},{blob.Transparency:D4}");
                    }
                    else
                    {
                        this.angleLog.Write($",{0:D4},{0:D4}");
                    }
                }
                this.angleLog.Write($",{0:D4},{0:D4}");

                this.angleLog.Write($",{(-1):D4},{(-1):D4}");

                this.angleLog.Write($",{(sensor.Blobs.Count * ANGLES_PER_BLOB):D4},{sensor.CalcTime:D4}");

                this.angleLog.Write($",{sensor.ActualXPos:D4},{sensor.ActualYPos:D4}");

                this.angleLog.Write($",{sensor.SensorId:D4}");

                this.angleLog.Write($",{sensor.PacketNumber:D4}");

                this.angleLog.Write($",{(this.angleData.Sensors.Count - sensor.SensorId - 1):D4}");
            }
            this.angleLog.WriteLine();

            return true;
        }
        /// <summary>
        /// Writes each published frame as two brace-delimited lines of comma-separated pairs for
        /// all sensors: angles first, then width and transparency.
        /// </summary>
        private bool LogAngleDebugData()
        {
            if (!this.LogOn)
            {
                if ((null != this.angleDebugLog) && this.angleDebugLog.IsOpen)
                {
                    this.angleDebugLog.Close();
                }

                return false;
            }

            if (null == this.angleDebugLog)
            {
                this.angleDebugLog = new ShadowSenseDebugAngleLog(this.applicationPath);
            }
            else if (!this.angleDebugLog.IsOpen)
            {
                this.angleDebugLog.Open();
            }

            // The sync id prefix is written only on every tenth frame. For example, frame 20 is
            // prefixed and frame 21 is not. This keeps the debug log compact.
            if ((this.angleData.SyncId % 10) == 0)
            {
                this.angleDebugLog.Write($"{this.angleData.SyncId:D4}:");
            }
            this.angleDebugLog.Write("{");

            foreach (var sensor in this.angleData.Sensors)
            {
                for (int i = 0; i < 10; ++i)
                {
                    var blob = sensor.GetBlob(i);
                    if (blob != null)
                    {
                        this.angleDebugLog.Write($"{blob.EntryAngle:D4},{blob.ExitAngle:D4},");
                    }
                    else
                    {
                        this.angleDebugLog.Write($"{0:D4},{0:D4},");
                    }
                }
            }

            this.angleDebugLog.Write("}");
            this.angleDebugLog.WriteLine();

            if ((this.angleData.SyncId % 10) == 0)
            {
                this.angleDebugLog.Write($"{this.angleData.SyncId:D4}:{{");
            }

            foreach (var sensor in this.angleData.Sensors)
            {
                for (int i = 0; i < 10; ++i)
                {
                    var blob = sensor.GetBlob(i);
                    if (blob != null)
                    {
                        this.angleDebugLog.Write($"{blob.BlobWidth:D4},{blob.Transparency:D4},");
                    }
                    else
                    {
                        this.angleDebugLog.Write($"{0:D4},{0:D4},");
                    }
                }
            }
            this.angleDebugLog.Write("}");
            this.angleDebugLog.WriteLine();

            return true;
        }

        /// <summary>
        /// Only the Setup header has a handler here. Other camera headers return false.
        /// </summary>
        private bool ParseCameraData(HidDataBufferReader reader)
        {
            HeaderType id;
            if (!reader.TryReadEnum<HeaderType>(out id)) return false;

            switch (id)
            {
                case HeaderType.Setup:
                    return this.ParseCameraSetup(reader);
            }

            return false;
        }

        private bool ParseCameraSetup(HidDataBufferReader reader)
        {
            // Camera setup data is only meaningful after a setup configuration report has built
            // activeCameras. Reports received before that are dropped.
            if (this.activeCameras == null)
            {
                return false;
            }

            // An unknown camera id is dropped before any LED value is read.
            byte cameraID = reader.ReadByte();

            Camera camera;
            if (!this.activeCameras.TryGetValue(cameraID, out camera))
            {
                return false;
            }

            // This is the id of the first LED in the packet. Each packet holds up to 29 16-bit
            // values at consecutive ids. Ids at or beyond TotalLeds are skipped without reading,
            // so a short final packet does not consume padding bytes as data.
            int loopLedNumber = reader.ReadUInt16();
            int ledNumber = loopLedNumber;

            int currentDataFieldsInReport = 0;
            const int maximumDataFieldsInReport = 29;

            // Example: with TotalLeds 40 and a start id of 29, values are read for ids 29 to 39.
            // The other 18 iterations read nothing.
            for (int i = 0; i < maximumDataFieldsInReport; ++i)
            {
                ledNumber = loopLedNumber + currentDataFieldsInReport;
                if (ledNumber < camera.TotalLeds)
                {
                    ushort rawLEDValue = reader.ReadUInt16();

                    // The top bit of each value is the visibility flag and the low 15 bits are the
                    // LED value. For example, 0x8123 gives a value of 0x0123 that is visible.
                    short ledValue = (short)(rawLEDValue & 0x7FFF);
                    bool visibility = (rawLEDValue & 0x8000) == 0x8000;

                    // Linear search by id. An LED is added in arrival order the first time its id
                    // appears and is updated in place after that.
                    Led currentLed = camera.Leds.Where(x => x.Id == ledNumber).FirstOrDefault();
                    if (currentLed != null)
                    {
                        currentLed.Value = ledValue;
                        currentLed.Visibility = visibility;
                    }
                    else
                    {
                        camera.Leds.Add(new Led(ledNumber, ledValue, visibility));
                    }
                    currentDataFieldsInReport++;
                }
            }

            // The camera is published only once the camera itself reports that all its LEDs are
            // present, so subscribers never see a half-filled LED list.
            if (camera.LedsReady)
            {
                this.cameraSetupObservable.OnNext(camera);
            }

            return true;
        }

        /// <summary>
        /// Collects LED delta values across packets into ledDelta and publishes a set when a
        /// boundary is detected. Example with NumLeds 100: the Start packet fills ids 0 to 53, and
        /// the next Continue packet fills 54 to 99 and stops early. The packet after that sees
        /// currentLedId 100 &gt; 99, publishes the set, and starts a new set from its own data.
        /// </summary>
        private bool ParseLedData(HidDataBufferReader reader)
        {
            if (!this.EnableLedData)
            {
                return false;
            }

            // The sensor id sits at a fixed offset. The sequential reads below continue from the
            // current reader position and do not skip past these bytes.
            byte id = reader.GetByte(59);
            byte tag = reader.GetByte(60);

            // The first packet after a reset records its id and enters Waiting. Packets in Waiting
            // state are logged but not collected.
            if (this.previousSensorId == -1)
            {
                this.previousSensorId = id;
                this.ledPacketState = LedDataPacketState.Waiting;
            }

            // A delta set closes when the sensor id changes, or when all numLed values of the
            // current set have been filled. The numLed > 0 guard stops an empty first set from
            // closing immediately.
            if ((id != previousSensorId) || ((this.currentLedId > (numLed - 1)) && (numLed > 0)))
            {
                // In Waiting state nothing has been collected yet, so there is nothing to publish.
                if (this.ledPacketState != LedDataPacketState.Waiting)
                {
                    this.ledDelta.SensorId = this.previousSensorId;
                    // The LED delta takes its sync id and tick from the angle stream's frame
                    // state, so these stay stale while angle data is disabled.
                    this.ledDelta.SyncId = this.frameCount;
                    this.ledDelta.Tick = this.tick;
                    this.shadowSenseLedDeltaObservable.OnNext(this.ledDelta);

                    // A new object is allocated after each publish, so the emitted set is not
                    // changed by later packets.
                    this.ledDelta = new ShadowSenseLedDelta();
                }
                this.previousSensorId = id;
                this.currentLedId = 0;
                this.ledPacketState = LedDataPacketState.Start;
            }

            switch (this.ledPacketState)
            {
                case LedDataPacketState.Start:
                    // Only the first packet of a set carries NumLeds and NumLedVert. These consume
                    // 4 of the 58 payload bytes, which is why this loop starts at 4. Each byte is
                    // shifted left by 2, so a byte of 0x40 is stored as 0x100.
                    ledDelta.NumLeds = reader.ReadUInt16();
                    ledDelta.NumLedVert = reader.ReadUInt16();
                    this.numLed = ledDelta.NumLeds;
                    // The list is pre-filled with zeros to NumLeds so the packets that follow can
                    // assign by index. A set with NumLeds of 0 collects nothing.
                    ledDelta.LedDelta.AddRange(Enumerable.Repeat((ushort)0, ledDelta.NumLeds));

                    for (int i = 4; i < 58; ++i)
                    {
                        if (currentLedId >= ledDelta.LedDelta.Count)
                        {
                            break;
                        }
                        ledDelta.LedDelta[currentLedId++] = (ushort)(reader.ReadByte() << 2);
                    }
                    ledPacketState = LedDataPacketState.Continue;
                    break;

                case LedDataPacketState.Continue:
                    for (int i = 0; i < 58; ++i)
                    {
                        if (currentLedId >= ledDelta.LedDelta.Count)
                        {
                            break;
                        }
                        ledDelta.LedDelta[currentLedId++] = (ushort)(reader.ReadByte() << 2);
                    }
                    break;

                case LedDataPacketState.Waiting:
                    break;
            }
            // Logs after every packet, so the LED log shows a set growing packet by packet,
            // including packets seen in Waiting state.
            this.LogLedData();

            return true;
        }
        /// <summary>
        /// Each row holds the frame number, tick, sensor id, the two counts, and every value
        /// collected so far for the current set.
        /// </summary>
        private bool LogLedData()
        {
            if (!this.LogOn)
            {
                if ((null != this.ledLog) && this.ledLog.IsOpen)
                {
                    this.ledLog.Close();
                }

                return false;
            }

            if (null == this.ledLog)
            {
                this.ledLog = new ShadowSenseLedDataLog(this.applicationPath);
            }
            else if (!this.ledLog.IsOpen)
            {
                this.ledLog.Open();
            }

            this.ledLog.Write($"{this.frameCount:D4},");
            this.ledLog.Write($"{this.tick:D4},");
            this.ledLog.Write($"{this.previousSensorId:D4},");

            this.ledLog.Write($"{this.ledDelta.NumLeds:D4},");
            this.ledLog.Write($"{this.ledDelta.NumLedVert:D4},");

            for (int i = 0; i < ledDelta.LedDelta.Count; ++i)
            {
                this.ledLog.Write($"{ledDelta.LedDelta[i]:D4}");

                if (i < ledDelta.LedDelta.Count - 1)
                {
                    this.ledLog.Write(",");
                }
            }
            this.ledLog.WriteLine();

            return true;
        }
        /// <summary>
        /// Each packet describes one sensor: six blobs of two Int32 tangents, followed by an Int32
        /// sensor id. The id is therefore known only after the blobs have been read.
        /// </summary>
        private bool ParseNVISAngleData(HidDataBufferReader reader)
        {
            ShadowSenseAngleSensor sensor = new ShadowSenseAngleSensor();

            for (int j = 0; j < ShadowSenseDevice.NVIS_BLOBS_PER_SENSOR; ++j)
            {
                var blob = new ShadowSenseAngleBlob();
                blob.BlobId = j;

                for (int k = 0; k < ShadowSenseDevice.ANGLES_PER_BLOB; ++k)
                {
                    var tanValue = reader.ReadInt32();
                    // The device sends tangents scaled by 4096. The atan result is scaled by 4096
                    // again and truncated to short. For example, a tanValue of 4096 gives
                    // atan(1)=0.785, and 0.785*4096 is about 3217.
                    double lAngle = (Math.Atan((double)tanValue / 4096) * 4096);
                    // The cast truncates toward zero. Atan keeps the result within ±π/2, so the
                    // scaled value stays within about ±6433 and fits a short.
                    Int16 angle = (short)lAngle;
                    if (k == 0)
                    {
                        blob.EntryAngle = angle;
                    }
                    else
                    {
                        blob.ExitAngle = angle;
                    }
                }
                sensor.Blobs.Add(blob);
            }

            int sensorId = reader.ReadInt32();
            sensor.SensorId = sensorId;
            // Sensor id 0 starts a new collection. The set is published when the id equals
            // CamerasPerSensorBar*SensorBars.Count-1. For example, 2 cameras on 4 bars publish at
            // id 7. Packets that arrive before any id 0 append to the previous set.
            if (sensorId == 0)
            {
                this.nvisBlobData = new ShadowSenseAngle();
            }
            this.nvisBlobData.Sensors.Add(sensor);

            // Before any setup report, SensorBars is empty and the target id is -1, so nothing is
            // published. With a configuration, a set is published only when the packet with the
            // last sensor id arrives.
            if (sensorId == ((this.GetConfiguration().CamerasPerSensorBar * this.GetConfiguration().SensorBars.Count) - 1))
            {
                this.shadowSenseNVISAngleObservable.OnNext(this.nvisBlobData);
            }

            return true;
        }

        /// <summary>
        /// Second-level dispatch on the header that follows the report type. Acknowledges and com
        /// status reports arrive as setup reports too.
        /// </summary>
        private bool ParseSetupData(HidDataBufferReader reader, DeviceConfiguration configuration)
        {
            HeaderType id;
            if (!reader.TryReadEnum<HeaderType>(out id)) return false;

            switch (id)
            {
                case HeaderType.Size:
                    return this.ParseSetupSize(reader, configuration);
                case HeaderType.Setup:
                    return this.ParseSetupConfiguration(reader, configuration);
                case HeaderType.Revision:
                    return this.ParseSetupRevision(reader, configuration);
                case HeaderType.Status:
                    return this.ParseSetupStatus(reader, configuration);
                case HeaderType.SensorPositions:
                    return this.ParseSensorPositions(reader);
                case HeaderType.ReadAck:
                    return this.ParseSetupReadAck(reader);
                case HeaderType.WriteAck:
                    return this.ParseSetupWriteAck(reader);
                case HeaderType.ComStatus:
                    return this.ParseComPassResponseData(reader);
            }

            return false;
        }

        /// <summary>
        /// The physical size is published but not stored in the configuration.
        /// </summary>
        private bool ParseSetupSize(HidDataBufferReader reader, DeviceConfiguration configuration)
        {
            if (configuration == null) return false;

            int physicalWidth = reader.ReadUInt16(true);
            int physicalHeight = reader.ReadUInt16(true);

            this.physicalSizeObservable.OnNext(new PhysicalSize(physicalWidth, physicalHeight));

            return true;
        }

        private bool ParseSetupConfiguration(HidDataBufferReader reader, DeviceConfiguration configuration)
        {
            if (configuration == null) return false;

            // A fresh dictionary per setup report drops the LEDs collected for cameras of the
            // previous layout.
            this.activeCameras = new Dictionary<int, Camera>();
            ReadSetupConfiguration(reader, configuration, key => activeCameras.Add(key, new Camera(key, configuration.GetTotalLeds())));

            // Acknowledge id 85 releases any pending input-report request that is waiting for
            // setup data. The raw report is passed along as the result.
            this.readInputAckEvent?.CheckAndSendAcknowledge(85, AcknowledgeState.Ok, reader.Data);
            // Subscribers receive the configuration that ReadSetupConfiguration has just rebuilt
            // in place.
            this.deviceConfigurationObservable.OnNext(configuration);

            return true;
        }

        /// <summary>
        /// Reads the body of a setup report into configuration; activeCamera (may be null) gets
        /// the key of each active camera.
        /// </summary>
        internal static void ReadSetupConfiguration(HidDataBufferReader reader, DeviceConfiguration configuration, Action<int> activeCamera)
        {
            // The configuration is rebuilt from scratch on every setup report, so bars and the
            // active camera count are never carried over from earlier reports.
            configuration.ActiveCameras = 0;
            configuration.SensorBars.Clear();

            // Six header bytes are read in this order. Rows is stored, but no loop here depends on
            // it.
            configuration.Rows = reader.ReadByte();
            configuration.Columns = reader.ReadByte();
            configuration.CamerasPerSensorBar = reader.ReadByte();
            configuration.HorizontalLeds = reader.ReadByte();
            configuration.VerticalLeds = reader.ReadByte();
            configuration.CornerLeds = reader.ReadByte();

            // One SensorBar is built per column, with one boolean per camera. For example, 4
            // columns with 2 cameras per bar read 8 booleans and add 4 bars.
            for (int i = 0; i < configuration.Columns; i++)
            {
                // The bar is added even when none of its cameras is active.
                var sensorbar = new SensorBar(i);

                for (int j = 0; j < configuration.CamerasPerSensorBar; j++)
                {
                    if (reader.ReadBoolean())
                    {
                        // The camera key is column*CamerasPerSensorBar+camera. For example, with 2
                        // cameras per bar, column 3, camera 1 is key 7. One boolean per camera is
                        // read in that order.
                        activeCamera?.Invoke((i * configuration.CamerasPerSensorBar) + j);
                        configuration.ActiveCameras++;
                    }
                }

                configuration.SensorBars.Add(sensorbar);
            }
        }

        private bool ParseSetupRevision(HidDataBufferReader reader, DeviceConfiguration configuration)
        {
            if (configuration == null) return false;

            foreach (SensorBar sensorbar in configuration.SensorBars)
            {
                // Each bar reads two bytes in SensorBars order. This relies on a setup report
                // having built the bars first. With no bars, nothing is read.
                sensorbar.Version = new ShadowSenseVersion(reader.ReadByte(), reader.ReadByte());
            }
            // Emits the shared configuration instance, not a snapshot.
            this.revisionNumberObservable.OnNext(configuration);

            return true;
        }

        private bool ParseSetupStatus(HidDataBufferReader reader, DeviceConfiguration configuration)
        {
            // A null configuration takes a separate path. It reads a fixed block of 16 statuses
            // and only reports whether any bar is still calibrating. Any status outside the listed
            // terminal ones counts as calibrating.
            if (configuration == null)
            {
                var numCalibratingSensors = 0;

                for (int calibrations = 0; calibrations < 16; calibrations++)
                {
                    var status = reader.ReadEnum<SensorBarStatus>();
                    if ((status != SensorBarStatus.CalibrationDone) && (status != SensorBarStatus.NoCalibration) &&
                        (status != SensorBarStatus.CalibrationTimeout) && (status != SensorBarStatus.DFUMode) &&
                        (status != SensorBarStatus.NoCommunication))
                    {
                        numCalibratingSensors++;
                    }
                }

                this.calibrationStatusObservable.OnNext(new CalibrationStatus(null, numCalibratingSensors > 0));
            }
            else
            {
                // One status is read per bar, in bar order, so the bar count from the last setup
                // report decides how much is read.
                foreach (SensorBar sensorbar in configuration.SensorBars)
                {
                    var status = reader.ReadEnum<SensorBarStatus>();
                    sensorbar.Status = (byte)status;
                }

                // Power mode and motion data sit at fixed offsets 19 to 23, independent of how
                // many bar statuses were read before them.
                configuration.PowerMode = reader.GetEnum<DevicePowerMode>(19);
                configuration.MotionSensorEnable = reader.GetBoolean(21);
                configuration.SecondsSinceLastMotion = reader.GetUInt16(22);

                this.sensorStatusObservable.OnNext(configuration);
                // On this path the calibrating flag is always false.
                this.calibrationStatusObservable.OnNext(new CalibrationStatus(configuration, false));
            }

            return true;
        }

        /// <summary>
        /// Example with 8 sensors sent in two packets of 4. The first packet has the flag set,
        /// allocates room for 8 and fills ids 0 to 3. The second fills ids 4 to 7 and, because it
        /// ends on id 7, publishes the set.
        /// </summary>
        private bool ParseSensorPositions(HidDataBufferReader reader)
        {
            int totalSensors = reader.ReadByte();

            int loopSensors = reader.ReadByte();

            // The boolean marks the first packet of a position series and allocates a fresh
            // container sized for totalSensors. The sets are published only when the last id read
            // equals totalSensors-1.
            if (reader.ReadBoolean())
            {
                sensorPositions = new ShadowSenseSensorPositions(totalSensors);
            }

            int sensorId = 0;
            for (int i = 0; i < loopSensors; i++)
            {
                sensorId = reader.ReadByte();

                var isInverted = reader.ReadBoolean();

                int xMM = reader.ReadInt16();
                int yMM = reader.ReadInt16();


                // Ids index into the container sized by the first packet. The same container
                // object is published each time a series ends.
                sensorPositions[sensorId] = new ShadowSenseSensorShell(xMM, yMM, isInverted);
            }

            // If loopSensors is 0, sensorId remains 0, so a single-sensor device with an empty
            // packet would still trigger publication.
            if (sensorId == (totalSensors - 1))
            {
                this.sensorPositionsObservable.OnNext(this.sensorPositions);
            }

            return true;
        }

        /// <summary>
        /// In the report the state comes first, followed by the address id it refers to.
        /// </summary>
        private bool ParseSetupReadAck(HidDataBufferReader reader)
        {
            var state = reader.ReadEnum<AcknowledgeState>();
            var memoryAddressId = reader.ReadByte();
            // The acknowledge is delivered only if its address id matches the id the pending
            // request registered. Acknowledges for other ids and those with no pending request are
            // ignored.
            this.readAckEvent?.CheckAndSendAcknowledge(memoryAddressId, state);
            return true;
        }

        private bool ParseSetupWriteAck(HidDataBufferReader reader)
        {
            var state = reader.ReadEnum<AcknowledgeState>();
            var memoryAddressId = reader.ReadByte();
            this.writeAckEvent?.CheckAndSendAcknowledge(memoryAddressId, state);
            return true;
        }

        /// <summary>
        /// The report holds the packet type, then a length byte, then that many payload bytes.
        /// </summary>
        private bool ParseComPassResponseData(HidDataBufferReader reader)
        {
            var response = new ResponseData();
            response.Type = reader.ReadEnum<ComPassThroughPacketType>();
            response.Length = reader.ReadByte();

            // The payload length is capped at 50 bytes, so a larger length byte cannot read past
            // the report.
            if (response.Length > 50)
            {
                response.Length = 50;
            }

            var payload = reader.ReadData(response.Length);

            response.Payload = payload.ToList<byte>();

            this.comStatusObservable.OnNext(response);

            return true;
        }
        #region Shape data
        /// <summary>
        /// Publishes up to two shapes per report and then logs all tracked shapes once.
        /// </summary>
        private bool ParseShapeData(HidDataBufferReader reader)
        {
            if (!this.EnableShapeData)
            {
                return false;
            }

            ShadowSenseShape shape;
            // One report can carry two shape records, at offsets 1 and 32. Each record begins with
            // a 0xAA marker.
            if (this.ExtractShape(reader, 1, out shape))
            {
                this.shadowSenseShapeObservable.OnNext(shape);
            }

            if (this.ExtractShape(reader, 32, out shape))
            {
                this.shadowSenseShapeObservable.OnNext(shape);
            }

            this.LogShapeData();
            return true;
        }

        /// <summary>
        /// Reads one record starting at offset. The vertex loop reads as many points as the count
        /// byte gives, which is why the fields after it are read at absolute positions.
        /// </summary>
        private bool ExtractShape(HidDataBufferReader reader, int offset, out ShadowSenseShape shape)
        {
            reader.MoveToOffset(offset);

            if (reader.ReadByte() == 0xAA)
            {
                int touchId = reader.ReadByte();

                // A shape is accepted only for a touch id that is currently down. Shapes for
                // unknown touches are skipped and not stored.
                if (this.touches.ContainsKey(touchId))
                {
                    ShapeType type = reader.ReadEnum<ShapeType>();

                    // Diagonal is always stored as 0.
                    int diagonal = 0;

                    int width = reader.ReadUInt16();
                    int height = reader.ReadUInt16();

                    // the wRecommendedDiag is normalized to the total demension
                    reader.ReadUInt16();
                    reader.ReadUInt16();

                    int numberOfVertexes = reader.ReadByte();
                    List<Point> touchVertexes = new List<Point>();

                    for (int i = 0; i < numberOfVertexes; i++)
                    {
                        ushort vertexX = reader.ReadUInt16();
                        ushort vertexY = reader.ReadUInt16();

                        Point vertex = new Point();
                        // Coordinates are normalised by 0xFFF. For example, 0x7FF gives about 0.5.
                        vertex.X = vertexX / (double)0xFFF;
                        vertex.Y = vertexY / (double)0xFFF;

                        touchVertexes.Add(vertex);
                    }

                    // Rotation and transparency sit at fixed positions relative to the record
                    // start, whatever the vertex count.
                    int rotation = reader.GetUInt16(offset + 28);
                    int transparency = reader.GetByte(offset + 30);

                    ShadowSenseShape currentShape;
                    // An existing shape is updated in place and the same object is emitted again,
                    // so subscribers that kept an earlier emission see these new values.
                    if (this.shapes.TryGetValue(touchId, out currentShape))
                    {
                        currentShape.Type = type;
                        currentShape.VertexCount = numberOfVertexes;
                        currentShape.Width = width;
                        currentShape.Height = height;
                        currentShape.Diagonal = diagonal;
                        currentShape.Vertices = touchVertexes;
                        currentShape.Rotation = rotation;
                        currentShape.Transparency = transparency;
                        currentShape.SyncId = this.frameCount;
                        currentShape.Tick = this.tick;
                    }
                    else
                    {
                        // A new shape starts in ShapeMove. Only RemoveShape sets ShapeUp.
                        currentShape = new ShadowSenseShape(touchId, type, ShapeState.ShapeMove, numberOfVertexes, width, height, diagonal, touchVertexes, new Point(), rotation, transparency);
                        currentShape.SyncId = this.frameCount;
                        currentShape.Tick = this.tick;
                        this.shapes.Add(touchId, currentShape);
                    }

                    shape = currentShape;
                    return true;
                }
            }

            shape = null;
            return false;
        }

        /// <summary>
        /// Called for each touch move. It updates the stored shape without emitting it, so the new
        /// point reaches subscribers with the next shape report.
        /// </summary>
        private bool UpdateShape(int touch_id, double x, double y)
        {
            if (!this.EnableShapeData)
            {
                return false;
            }

            ShadowSenseShape shape;
            if (!this.shapes.TryGetValue(touch_id, out shape))
            {
                return false;
            }

            shape.TouchPoint = new Point(x, y);
            shape.SyncId = this.frameCount;

            return true;
        }

        /// <summary>
        /// Emits the shape once with ShapeUp and then stops tracking it.
        /// </summary>
        private bool RemoveShape(int touch_id)
        {
            if (!this.EnableShapeData)
            {
                return false;
            }

            ShadowSenseShape shape;
            if (!this.shapes.TryGetValue(touch_id, out shape))
            {
                return false;
            }

            shape.State = ShapeState.ShapeUp;
            shape.SyncId = this.frameCount;
            this.shadowSenseShapeObservable.OnNext(shape);

            this.shapes.Remove(touch_id);
            return true;
        }

        /// <summary>
        /// Writes one row per shape report that lists every tracked shape. Coordinates are scaled
        /// by 100 and rounded, so 0.5 is written 0050.
        /// </summary>
        private bool LogShapeData()
        {
            if (!this.LogOn)
            {
                if ((null != this.shapeLog) && this.shapeLog.IsOpen)
                {
                    this.shapeLog.Close();
                }

                return false;
            }

            if (null == this.shapeLog)
            {
                this.shapeLog = new ShadowSenseShapeDataLog(this.applicationPath);
            }
            else if (!this.shapeLog.IsOpen)
            {
                this.shapeLog.Open();
            }

            this.shapeLog.Write($"{this.frameCount:D4},");
            this.shapeLog.Write($"{this.tick:D4},");

            foreach (var shapeData in this.shapes)
            {
                this.shapeLog.Write($"{shapeData.Value.Id:D4},");

                this.shapeLog.Write($"{shapeData.Value.Type},");

                this.shapeLog.Write($"{(int)Math.Round(shapeData.Value.TouchPoint.X * 100, 0):D4},");
                this.shapeLog.Write($"{(int)Math.Round(shapeData.Value.TouchPoint.Y * 100, 0):D4},");

                this.shapeLog.Write($"{shapeData.Value.Width:D4},");
                this.shapeLog.Write($"{shapeData.Value.Height:D4},");

                this.shapeLog.Write($"{shapeData.Value.VertexCount:D4},");

                this.shapeLog.Write($"{shapeData.Value.State},");
                // The number of vertex columns follows each shape's vertex count, so rows do not
                // have a fixed width.
                foreach (var point in shapeData.Value.Vertices)
                {
                    this.shapeLog.Write($"{(int)Math.Round(point.X * 100, 0):D4},");
                    this.shapeLog.Write($"{(int)Math.Round(point.Y * 100, 0):D4},");
                }

                this.shapeLog.Write($"{shapeData.Value.Rotation:D4},");
                this.shapeLog.Write($"{shapeData.Value.Transparency:D4},");
            }
            this.shapeLog.WriteLine();

            return true;
        }
        #endregion Shape data

        #region Touch Report
        /// <summary>
        /// Turns the ten slots of one report into touch down, move and up events for the block of
        /// ids given by the last byte. Example: a last byte of 2 gives touchsize 20 and slots for
        /// ids 20 to 29, while a byte of 0 gives ids 0 to 9.
        /// </summary>
        private bool ParseTouchReport(HidDataBufferReader reader)
        {
            // Runs when either stream is on, because shapes depend on the touch dictionary.
            if (!this.EnableTouchData && !this.EnableShapeData)
            {
                return false;
            }

            int x;
            int y;
            int width;
            int touchsize = 0;
            int touchCount = ShadowSenseDevice.USBTOUCH_NUMPKTS_LEGACY;
            int usbIndex = 0;
            int touchId = 0;

            // The position log gets one tick per report. Only a report whose base id is 0 ends a
            // log line.
            if (this.LogOn)
            {
                if (null == this.positionLog)
                {
                    this.positionLog = new ShadowSensePositionLog(this.applicationPath);
                }
                else if (!this.positionLog.IsOpen)
                {
                    this.positionLog.Open();
                }
                this.positionLog.Write($"{tick:D4}");
            }
            else if ((null != this.positionLog) && this.positionLog.IsOpen)
            {
                this.positionLog.Close();
            }

            /* send packets */
            touchsize = reader.GetByte(PACKET_LAST_BYTE) * DEADBAND_MULTIPLIER;

            int debug1 = reader.GetByte(61);
            int debug2 = reader.GetByte(62);

            // touchCount is at least 10, so the loop below always runs all ten slots.
            if (touchsize > touchCount)
            {
                touchCount = touchsize;
            }

            // Collects this report's events for the frame observable.
            ShadowSenseTouchFrame frame = new ShadowSenseTouchFrame();

            // Each report carries at most 10 slots of x, y and width. Every slot is read even when
            // empty, so the reader stays aligned for the trailing out-of-range bytes.
            for (usbIndex = 0; usbIndex < ShadowSenseDevice.USBTOUCH_NUMPKTS_LEGACY && usbIndex < touchCount; usbIndex++)
            {
                touchId = touchsize + usbIndex;

                x = reader.ReadUInt16();
                y = reader.ReadUInt16();
                width = reader.ReadUInt16();

                if (LogOn)
                {
                    positionLog?.Write($",{x:D4},{y:D4},{width:D4}");
                }

                // Positions are normalised by 0xFFF, so 0xFFF maps to 1.0 and 0x7FF to about 0.5.
                double X = (x / (double)0xFFF);
                double Y = (y / (double)0xFFF);

                // A slot of all 0xFFF values marks a touch as lifted. Any other value is a touch
                // down or a move.
                if ((x != 0xFFF) || (y != 0xFFF) || (width != 0xFFF))
                {
                    ShadowSenseTouch touch;
                    if (this.touches.TryGetValue(touchId, out touch))
                    {
                        // A move with width 0 is ignored, and the touch keeps its last values.
                        if (width != 0) //Some of these trips
                        {
                            touch.X = X;
                            touch.Y = Y;
                            // The low 13 bits of the width field are the size. Bit 13 marks hover,
                            // bit 14 selects stylus mode, and any of bits 14-15 set gives a Type
                            // of 0.
                            touch.Width = width & 0x1FFF;
                            touch.RawWidth = width;
                            touch.Height = width & 0x1FFF;
                            touch.State = TouchState.TouchMove;

                            touch.Type = ((width & 0xC000) > 0) ? TouchType.Stylus : TouchType.Touch;
                            touch.Mode = ((width & 0x4000) > 0) ? StylusMode.Erase : StylusMode.Draw;
                            touch.Hover = (width & 0x2000) > 0;
                            touch.SyncId = this.frameCount;
                            touch.Debug1 = debug1;
                            touch.Debug2 = debug2;
                            touch.Tick = tick;

                            // The shape follows the touch only on moves, so a new touch's shape
                            // gets its point when the first move arrives.
                            this.UpdateShape(touchId, touch.X, touch.Y);
                            if (this.EnableTouchData)
                            {
                                // Subscribers get clones, so later updates to the tracked touch do
                                // not alter events that have already been emitted.
                                var ti = touch.Clone();
                                frame.Add(ti);
                                this.shadowSenseTouchObservable.OnNext(ti);
                            }
                        }
                    }
                    else
                    {
                        // A new touch is created from any slot that is not all 0xFFF. Its first
                        // width is used as given, even when it is 0.
                        touch = new ShadowSenseTouch();
                        touch.Id = touchId;
                        touch.X = X;
                        touch.Y = Y;
                        touch.Width = width & 0x1FFF;
                        touch.RawWidth = width;
                        touch.Height = width & 0x1FFF;
                        touch.State = TouchState.TouchDown;

                        touch.Type = ((width & 0xC000) > 0) ? TouchType.Stylus : TouchType.Touch;
                        touch.Mode = ((width & 0x4000) > 0) ? StylusMode.Erase : StylusMode.Draw;
                        touch.Hover = (width & 0x2000) > 0;
                        touch.SyncId = this.frameCount;
                        touch.Debug1 = debug1;
                        touch.Debug2 = debug2;
                        touch.Tick = tick;

                        this.touches.Add(touchId, touch);
                        if (this.EnableTouchData)
                        {
                            var ti = touch.Clone();
                            frame.Add(ti);
                            this.shadowSenseTouchObservable.OnNext(ti);
                        }
                    }
                }
                else
                {
                    // A lift for an id that is not tracked is ignored.
                    if (this.touches.TryGetValue(touchId, out ShadowSenseTouch shadowSenseTouch))
                    {
                        shadowSenseTouch.X = 0.0;
                        shadowSenseTouch.Y = 0.0;
                        shadowSenseTouch.Width = 0;
                        shadowSenseTouch.Height = 0;
                        shadowSenseTouch.State = TouchState.TouchUp;

                        shadowSenseTouch.Type = ((width & 0xC000) > 0) ? TouchType.Stylus : TouchType.Touch;
                        shadowSenseTouch.Mode = ((width & 0x4000) > 0) ? StylusMode.Erase : StylusMode.Draw;
                        shadowSenseTouch.Hover = (width & 0x2000) > 0;
                        shadowSenseTouch.SyncId = this.frameCount;
                        shadowSenseTouch.Debug1 = debug1;
                        shadowSenseTouch.Debug2 = debug2;
                        shadowSenseTouch.Tick = tick;
                        shadowSenseTouch.RawWidth = 0;

                        // The shape is removed before the touch. This way ShapeUp is emitted while
                        // the shape can still be found.
                        this.RemoveShape(touchId);
                        this.touches.Remove(touchId);
                        if (this.EnableTouchData)
                        {
                            var ti = shadowSenseTouch.Clone();
                            frame.Add(ti);
                            this.shadowSenseTouchObservable.OnNext(ti);
                        }
                    }
                }
            }

            // These two bytes follow the ten slots, and reading every slot keeps them at a fixed
            // position.
            byte debugXoutOfRange = reader.ReadByte();
            byte debugYoutOfRange = reader.ReadByte();

            if (this.EnableTouchData && frame.Count > 0)
            {
                this.shadowSenseTouchFrameObservable.OnNext(frame);
            }

            if (LogOn)
            {
                positionLog?.Write($",{debugXoutOfRange},{debugYoutOfRange},{this.frameCount}");

                // Reports for higher id blocks are appended to the same log line, which the next
                // report with base id 0 closes.
                if (touchsize == 0)
                    positionLog?.WriteLine();
            }

            return true;
        }
        #endregion Touch Report

        #endregion PARSE METHODS
    }
}
