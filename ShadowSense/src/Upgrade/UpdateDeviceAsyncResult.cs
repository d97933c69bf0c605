using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ShadowSense.Upgrade
{
    /// <summary>
    /// Upgrade result asynchronous result base class
    /// </summary>
    public class UpdateDeviceAsyncResult
    {
        /// <summary>
        /// Shorthand for a result produced on the first attempt. The tries count is fixed at 1.
        /// </summary>
        public UpdateDeviceAsyncResult(DeviceError error) : this(error, 1) { }
        public UpdateDeviceAsyncResult(DeviceError error, int tries)
        {
            // Successful and Failed are both derived from Error alone. DeviceError.NoError is the
            // only value that counts as success, and no other state can override it.
            Error = error;
            Tries = tries;
        }

        /// <summary>
        /// Indicates if the request was successful
        /// </summary>
        public bool Successful { get { return Error == DeviceError.NoError; } }
        /// <summary>
        /// Indicates if the request failed
        /// </summary>
        public bool Failed { get { return Error != DeviceError.NoError; } }
        /// <summary>
        /// The <see cref="DeviceError"/>
        /// </summary>
        public DeviceError Error { get; private set; }
        /// <summary>
        /// Indicates the number of tries this result has been through
        /// </summary>
        public int Tries { get; private set; }
    }

    /// <summary>
    /// Get USB Device Descriptor result
    /// </summary>
    public class UpdateDeviceGetDeviceDescriptorAsyncResult : UpdateDeviceAsyncResult
    {
        /// <summary>
        /// The error constructor fills DeviceDescriptor with a freshly constructed descriptor, so
        /// the property is never left unset. Its contents mean nothing unless Successful is true.
        /// </summary>
        public UpdateDeviceGetDeviceDescriptorAsyncResult(DeviceError error) : this(error, new USB_DEVICE_DESCRIPTOR()) { }
        public UpdateDeviceGetDeviceDescriptorAsyncResult(DeviceError error, USB_DEVICE_DESCRIPTOR deviceDescriptor) : base(error)
        {
            DeviceDescriptor = deviceDescriptor;
        }

        /// <summary>
        /// The <see cref="USB_DEVICE_DESCRIPTOR"/> structure
        /// </summary>
        public USB_DEVICE_DESCRIPTOR DeviceDescriptor { get; private set; }
    }

    /// <summary>
    /// Get USB String Device Descriptor result
    /// </summary>
    public class UpdateDeviceGetStringDescriptorAsyncResult : UpdateDeviceAsyncResult
    {
        /// <summary>
        /// On failure StringDescriptor is an empty string rather than null, so it can be displayed
        /// without a null check.
        /// </summary>
        public UpdateDeviceGetStringDescriptorAsyncResult(DeviceError error) : this(error, string.Empty) { }
        public UpdateDeviceGetStringDescriptorAsyncResult(DeviceError error, string stringDescriptor) : base(error)
        {
            StringDescriptor = stringDescriptor;
        }

        /// <summary>
        /// The string descriptor. Here often called device name
        /// </summary>
        public string StringDescriptor { get; private set; }
    }

    /// <summary>
    /// Get number of configurations result
    /// </summary>
    public class UpdateDeviceGetNumberOfConfigurationsAsyncResult : UpdateDeviceAsyncResult
    {
        /// <summary>
        /// On failure the count is 0. A successful read may also yield 0, so only Error
        /// distinguishes the two.
        /// </summary>
        public UpdateDeviceGetNumberOfConfigurationsAsyncResult(DeviceError error) : this(error, 0) { }
        public UpdateDeviceGetNumberOfConfigurationsAsyncResult(DeviceError error, uint numberOfConfigs) : base(error)
        {
            NumberOfConfigurations = numberOfConfigs;
        }

        /// <summary>
        /// Number of configurations on device
        /// </summary>
        public uint NumberOfConfigurations { get; private set; }
    }

    /// <summary>
    /// Get USB Configuration Descriptor result
    /// </summary>
    public class UpdateDeviceGetConfigurationDescriptorAsyncResult : UpdateDeviceAsyncResult
    {
        public UpdateDeviceGetConfigurationDescriptorAsyncResult(DeviceError error) : this(error, new USB_CONFIGURATION_DESCRIPTOR()) { }
        public UpdateDeviceGetConfigurationDescriptorAsyncResult(DeviceError error, USB_CONFIGURATION_DESCRIPTOR configurationDescriptor) : base(error)
        {
            ConfigurationDescriptor = configurationDescriptor;
        }

        /// <summary>
        /// The USB Configuration Descriptor
        /// </summary>
        public USB_CONFIGURATION_DESCRIPTOR ConfigurationDescriptor { get; private set; }
    }

    /// <summary>
    /// Get the number of interfaces result
    /// </summary>
    public class UpdateDeviceGetNumberOfInterfacesAsyncResult : UpdateDeviceAsyncResult
    {
        public UpdateDeviceGetNumberOfInterfacesAsyncResult(DeviceError error) : this(error, 0) { }
        public UpdateDeviceGetNumberOfInterfacesAsyncResult(DeviceError error, uint numberOfInterfaces) : base(error)
        {
            NumberOfInterfaces = numberOfInterfaces;
        }

        /// <summary>
        /// Number of interfaces for the configuration
        /// </summary>
        public uint NumberOfInterfaces { get; private set; }
    }

    /// <summary>
    /// Get number of alternates result
    /// </summary>
    public class UpdateDeviceGetNumberOfAlternatesAsyncResult : UpdateDeviceAsyncResult
    {
        public UpdateDeviceGetNumberOfAlternatesAsyncResult(DeviceError error) : this(error, 0) { }
        public UpdateDeviceGetNumberOfAlternatesAsyncResult(DeviceError error, uint numberOfAltSets) : base(error)
        {
            NumberOfAltSets = numberOfAltSets;
        }

        /// <summary>
        /// Number of alternates for this interface
        /// </summary>
        public uint NumberOfAltSets { get; private set; }
    }

    /// <summary>
    /// Get number of endpoints result
    /// </summary>
    public class UpdateDeviceGetNumberOfEndPointsAsyncResult : UpdateDeviceAsyncResult
    {
        public UpdateDeviceGetNumberOfEndPointsAsyncResult(DeviceError error) : this(error, 0) { }
        public UpdateDeviceGetNumberOfEndPointsAsyncResult(DeviceError error, uint numberOfEndPoints) : base(error)
        {
            NumberOfEndPoints = numberOfEndPoints;
        }

        /// <summary>
        /// Number of endpoints for this interface
        /// </summary>
        public uint NumberOfEndPoints { get; private set; }
    }

    /// <summary>
    /// Get USB Interface Descriptor result
    /// </summary>
    public class UpdateDeviceGetInterfaceDescriptorAsyncResult : UpdateDeviceAsyncResult
    {
        public UpdateDeviceGetInterfaceDescriptorAsyncResult(DeviceError error) : this(error, new USB_INTERFACE_DESCRIPTOR()) { }
        public UpdateDeviceGetInterfaceDescriptorAsyncResult(DeviceError error, USB_INTERFACE_DESCRIPTOR interfaceDescriptor) : base(error)
        {
            InterfaceDescriptor = interfaceDescriptor;
        }

        /// <summary>
        /// USB Interface Descriptor
        /// </summary>
        public USB_INTERFACE_DESCRIPTOR InterfaceDescriptor { get; private set; }
    }

    /// <summary>
    /// Get USB Endpoint Descriptor result
    /// </summary>
    public class UpdateDeviceGetEndPointDescriptorAsyncResult : UpdateDeviceAsyncResult
    {
        public UpdateDeviceGetEndPointDescriptorAsyncResult(DeviceError error) : this(error, new USB_ENDPOINT_DESCRIPTOR()) { }
        public UpdateDeviceGetEndPointDescriptorAsyncResult(DeviceError error, USB_ENDPOINT_DESCRIPTOR endPointDescriptor) : base(error)
        {
            EndPointDescriptor = endPointDescriptor;
        }

        /// <summary>
        /// USB Endpoint Descriptor
        /// </summary>
        public USB_ENDPOINT_DESCRIPTOR EndPointDescriptor { get; private set; }
    }

    /// <summary>
    /// Get DFU Functional Descriptor Result
    /// </summary>
    public class UpdateDeviceGetDFUDescriptorAsyncResult : UpdateDeviceAsyncResult
    {
        /// <summary>
        /// On failure both the interface number and the alternates count are 0. Interface 0 is also
        /// a valid number, so check Error before using DFUInterfaceNumber.
        /// </summary>
        public UpdateDeviceGetDFUDescriptorAsyncResult(DeviceError error) : this(error, 0, 0, new DFU_FUNCTIONAL_DESCRIPTOR()) { }
        public UpdateDeviceGetDFUDescriptorAsyncResult(DeviceError error, UInt16 dfuInterfaceNumber, uint numberOfAlternates, DFU_FUNCTIONAL_DESCRIPTOR functionalDescriptor) : base(error)
        {
            DFUInterfaceNumber = dfuInterfaceNumber;
            NumberOfAlternates = numberOfAlternates;
            FunctionalDescriptor = functionalDescriptor;
        }

        /// <summary>
        /// The DFU Interface Number
        /// </summary>
        public UInt16 DFUInterfaceNumber { get; private set; }
        /// <summary>
        /// Number of alternates in the DFU interface
        /// </summary>
        public uint NumberOfAlternates { get; private set; }
        /// <summary>
        /// The DFU Functional Descriptor
        /// </summary>
        public DFU_FUNCTIONAL_DESCRIPTOR FunctionalDescriptor { get; private set; }
    }

    /// <summary>
    /// Get DFU Status result
    /// </summary>
    public class UpdateDeviceGetStatusAsyncResult : UpdateDeviceAsyncResult
    {
        public UpdateDeviceGetStatusAsyncResult(DeviceError error) : this(error, new DFU_STATUS()) { }
        public UpdateDeviceGetStatusAsyncResult(DeviceError error, DFU_STATUS dfuStatus) : base(error)
        {
            this.DfuStatus = dfuStatus;
        }

        /// <summary>
        /// The <see cref="DFU_STATUS"/>
        /// </summary>
        public DFU_STATUS DfuStatus { get; private set; }
    }

    /// <summary>
    /// DFU State query result
    /// </summary>
    public class UpdateDeviceGetStateAsyncResult : UpdateDeviceAsyncResult
    {
        /// <summary>
        /// On failure State is 0, which cannot be told apart from a read that returned 0. Check
        /// Error first.
        /// </summary>
        public UpdateDeviceGetStateAsyncResult(DeviceError error) : this(error, 0) { }
        public UpdateDeviceGetStateAsyncResult(DeviceError error, byte state) : base(error)
        {
            State = state;
        }

        /// <summary>
        /// The state byte from the read operation
        /// </summary>
        public byte State { get; private set; }
    }

    /// <summary>
    /// Result of asyncronously opening an upgradeable device unplug event
    /// </summary>
    public class UpdateDeviceOpenWithUnplugEventAsyncResult : UpdateDeviceAsyncResult
    {
        /// <summary>
        /// The error path stores a null event. Check Error, or the event for null, before waiting
        /// on UnplugEvent.
        /// </summary>
        public UpdateDeviceOpenWithUnplugEventAsyncResult(DeviceError error) : this(error, null) { }
        public UpdateDeviceOpenWithUnplugEventAsyncResult(DeviceError error, AutoResetEvent unplugEvent) : base(error)
        {
            UnplugEvent = unplugEvent;
        }

        /// <summary>
        /// The <see cref="AutoResetEvent"/> defining the physical unplug of the device
        /// </summary>
        public AutoResetEvent UnplugEvent { get; private set; }
    }

    /// <summary>
    /// Generic IO control with left over bytes generic result
    /// </summary>
    public class UpdateDeviceIoControlAsyncResult : UpdateDeviceAsyncResult
    {
        /// <summary>
        /// On failure the byte count is 0. Nonzero values only come from the two-argument
        /// constructor.
        /// </summary>
        public UpdateDeviceIoControlAsyncResult(DeviceError error) : this(error, 0) { }
        public UpdateDeviceIoControlAsyncResult(DeviceError error, int numberOfBytesRead) : base(error)
        {
            NumberOfBytesReturned = numberOfBytesRead;
        }

        public int NumberOfBytesReturned { get; private set; }
    }

    /// <summary>
    /// Read device generic result
    /// </summary>
    public class UpdateDeviceReadAsyncResult : UpdateDeviceAsyncResult
    {
        /// <summary>
        /// On failure the byte count is 0.
        /// </summary>
        public UpdateDeviceReadAsyncResult(DeviceError error) : this(error, 0) { }
        public UpdateDeviceReadAsyncResult(DeviceError error, int numberOfBytesRead) : base(error)
        {
            NumberOfBytesRead = numberOfBytesRead;
        }

        public int NumberOfBytesRead { get; private set; }
    }

    /// <summary>
    /// Write to device generic result
    /// </summary>
    public class UpdateDeviceWriteAsyncResult : UpdateDeviceAsyncResult
    {
        /// <summary>
        /// On failure the byte count is 0.
        /// </summary>
        public UpdateDeviceWriteAsyncResult(DeviceError error) : this(error, 0) { }
        public UpdateDeviceWriteAsyncResult(DeviceError error, int numberOfBytesWritten) : base(error)
        {
            NumberOfBytesWritten = numberOfBytesWritten;
        }

        public int NumberOfBytesWritten { get; private set; }
    }

    /// <summary>
    /// Query the device for the maximum interrupt input buffer result
    /// </summary>
    public class UpdateDeviceGetMaxNumInterruptInputBufferAsyncResult : UpdateDeviceAsyncResult
    {
        /// <summary>
        /// On failure the buffer count is 0.
        /// </summary>
        public UpdateDeviceGetMaxNumInterruptInputBufferAsyncResult(DeviceError error) : this(error, 0) { }
        public UpdateDeviceGetMaxNumInterruptInputBufferAsyncResult(DeviceError error, uint maxNumberInputBuffer) : base(error)
        {
            MaxNumberInputBuffer = maxNumberInputBuffer;
        }

        public uint MaxNumberInputBuffer { get; private set; }
    }

    /// <summary>
    /// Query the device for the number of descriptors result
    /// </summary>
    public class UpdateDeviceGetNumberOfDescriptorsAsyncResult : UpdateDeviceAsyncResult
    {
        public UpdateDeviceGetNumberOfDescriptorsAsyncResult(DeviceError error) : this(error, 0) { }
        public UpdateDeviceGetNumberOfDescriptorsAsyncResult(DeviceError error, uint numberOfDescriptors) : base(error)
        {
            NumberOfDescriptors = numberOfDescriptors;
        }

        /// <summary>
        /// The number of descriptors
        /// </summary>
        public uint NumberOfDescriptors { get; private set; }
    }

    /// <summary>
    /// Query the device for it's n-th descriptor result
    /// </summary>
    public class UpdateDeviceGetDescriptorAsyncResult : UpdateDeviceAsyncResult
    {
        /// <summary>
        /// On failure Descriptor is null, not an empty array. Check Failed before reading its
        /// Length.
        /// </summary>
        public UpdateDeviceGetDescriptorAsyncResult(DeviceError error) : this(error, null) { }
        public UpdateDeviceGetDescriptorAsyncResult(DeviceError error, byte[] descriptor) : base(error)
        {
            Descriptor = descriptor;
        }

        /// <summary>
        /// The n-th descriptor
        /// </summary>
        public byte[] Descriptor { get; private set; }
    }

    /// <summary>
    /// Create a <see cref="MAPPING"/> from device result
    /// </summary>
    public class UpdateDeviceCreateMappingFromDeviceAsyncResult : UpdateDeviceWithRequestAsyncResult
    {
        public UpdateDeviceCreateMappingFromDeviceAsyncResult(DeviceError error) : this(error, new MAPPING(), 0, UpgradeRequest.None, 1) { }
        /// <summary>
        /// Retries is forwarded to the base as the tries count, so it covers all attempts made, not
        /// only the repeated ones.
        /// </summary>
        public UpdateDeviceCreateMappingFromDeviceAsyncResult(DeviceError error, int retries) : this(error, new MAPPING(), 0, UpgradeRequest.None, retries) { }
        public UpdateDeviceCreateMappingFromDeviceAsyncResult(DeviceError error, UpgradeRequest failedRequest) : this(error, new MAPPING(), 0, failedRequest, 1) { }
        public UpdateDeviceCreateMappingFromDeviceAsyncResult(DeviceError error, UpgradeRequest failedRequest, int retries) : this(error, new MAPPING(), 0, failedRequest, retries) { }
        /// <summary>
        /// A mapping with its alternates count can only be reported as a success on the first try.
        /// Failure constructors carry a freshly constructed MAPPING and zero alternates instead.
        /// </summary>
        public UpdateDeviceCreateMappingFromDeviceAsyncResult(MAPPING mapping, uint numberOfAlternates) : this(DeviceError.NoError, mapping, numberOfAlternates, UpgradeRequest.None, 1) { }

        /// <summary>
        /// Private so that callers cannot pair a real mapping with an error. Every public path
        /// either reports NoError with data or an error with defaults.
        /// </summary>
        private UpdateDeviceCreateMappingFromDeviceAsyncResult(DeviceError error, MAPPING mapping, uint numberOfAlternates, UpgradeRequest failedRequest, int retries) : base(error, failedRequest, retries)
        {
            Mapping = mapping;
            NumberOfAlternates = numberOfAlternates;
        }

        /// <summary>
        /// Mapping object
        /// </summary>
        public MAPPING Mapping { get; private set; }
        /// <summary>
        /// Number of alternates this device has
        /// </summary>
        public uint NumberOfAlternates { get; private set; }

    }

    /// <summary>
    /// Gets information about other DFU devices present on the USB bus
    /// </summary>
    public class UpdateDeviceGetDFUSlaveInfoAsyncResult : UpdateDeviceWithRequestAsyncResult
    {
        /// <summary>
        /// Every constructor that takes no slave list passes an empty array rather than null. That
        /// way HasSlaves reports false on error results instead of throwing.
        /// </summary>
        public UpdateDeviceGetDFUSlaveInfoAsyncResult(DeviceError error) : this(error, new int[0], UpgradeRequest.None, 1) { }
        public UpdateDeviceGetDFUSlaveInfoAsyncResult(DeviceError error, UpgradeRequest failedRequest) : this(error, new int[0], failedRequest, 1) { }
        public UpdateDeviceGetDFUSlaveInfoAsyncResult(DeviceError error, int retries) : this(error, new int[0], UpgradeRequest.None, retries) { }
        public UpdateDeviceGetDFUSlaveInfoAsyncResult(DeviceError error, UpgradeRequest failedRequest, int retries) : this(error, new int[0], failedRequest, retries) { }
        public UpdateDeviceGetDFUSlaveInfoAsyncResult(DeviceError error, int[] slaves) : this(error, slaves, UpgradeRequest.None, 1) { }
        public UpdateDeviceGetDFUSlaveInfoAsyncResult(DeviceError error, int[] slaves, UpgradeRequest failedRequest, int retries) : base(error, failedRequest, retries)
        {
            Slaves = slaves;
        }

        /// <summary>
        /// Copies Error, the Slaves array reference and FailedRequest from an earlier result,
        /// replacing only the tries count. The array is shared with the earlier result, not cloned.
        /// </summary>
        public UpdateDeviceGetDFUSlaveInfoAsyncResult(UpdateDeviceGetDFUSlaveInfoAsyncResult result, int retries) : this(result.Error, result.Slaves, result.FailedRequest, retries) { }

        /// <summary>
        /// Indicates if there are any DFU slaves attached
        /// </summary>
        public bool HasSlaves { get { return Slaves.Length != 0; } }
        /// <summary>
        /// The DFU slaves the device could find
        /// </summary>
        public int[] Slaves { get; private set; }
    }

    /// <summary>
    /// Gets the name of a DFU device
    /// </summary>
    public class UpdateDeviceGetDFUDeviceNameAsyncResult : UpdateDeviceWithRequestAsyncResult
    {
        /// <summary>
        /// Error results carry an empty name, DeviceMode.None and zero for both versions. A zero
        /// VersionDfu leaves DfuRev20 and DfuRev21 both false.
        /// </summary>
        public UpdateDeviceGetDFUDeviceNameAsyncResult(DeviceError error) : this(error, string.Empty, ShadowSense.Services.DeviceMode.None, 0, 0, UpgradeRequest.None, 1) { }
        public UpdateDeviceGetDFUDeviceNameAsyncResult(DeviceError error, UpgradeRequest failedRequest) : this(error, string.Empty, ShadowSense.Services.DeviceMode.None, 0, 0, failedRequest, 1) { }
        public UpdateDeviceGetDFUDeviceNameAsyncResult(DeviceError error, int retries) : this(error, string.Empty, ShadowSense.Services.DeviceMode.None, 0, 0, UpgradeRequest.None, retries) { }
        /// <summary>
        /// Copies every field of an earlier result and replaces only the tries count. This lets a
        /// result be re-reported after further attempts. For example, a result built with retries 1
        /// and copied with 3 keeps its name, mode and versions but reports Tries 3.
        /// </summary>
        public UpdateDeviceGetDFUDeviceNameAsyncResult(UpdateDeviceGetDFUDeviceNameAsyncResult result, int retries) : this(result.Error, result.DeviceName, result.DeviceMode, result.VersionDfu, result.VersionFlash, result.FailedRequest, retries) { }
        /// <summary>
        /// A result carrying a name, mode and versions is always built as a success, with no failed
        /// request and a single try.
        /// </summary>
        public UpdateDeviceGetDFUDeviceNameAsyncResult(string deviceName, ShadowSense.Services.DeviceMode deviceMode, int versionDfu, int versionFlash) : this(DeviceError.NoError, deviceName, deviceMode, versionDfu, versionFlash, UpgradeRequest.None, 1) { }
        public UpdateDeviceGetDFUDeviceNameAsyncResult(DeviceError error, string deviceName, ShadowSense.Services.DeviceMode deviceMode, int versionDfu, int versionFlash, UpgradeRequest failedRequest, int retries) : base(error, failedRequest, retries)
        {
            DeviceName = deviceName;
            DeviceMode = deviceMode;
            // VersionDfu is read as a whole number scaled by 100, as DfuRev20 and DfuRev21 compare
            // it against 200 and 210. For example, 210 makes DfuRev21 true and DfuRev20 false, 200
            // makes DfuRev20 true and DfuRev21 false, and 205 makes both false.
            VersionDfu = versionDfu;
            VersionFlash = versionFlash;
        }

        /// <summary>
        /// The name of the DFU device
        /// </summary>
        public string DeviceName { get; private set; }
        /// <summary>
        /// The mode of the device
        /// </summary>
        public Services.DeviceMode DeviceMode { get; private set; }
        /// <summary>
        /// The version of the DFU stack of the device
        /// </summary>
        public int VersionDfu { get; private set; }
        /// <summary>
        /// The version of the device firmware loaded
        /// </summary>
        public int VersionFlash { get; private set; }

        /// <summary>
        /// Indicates if the DFU Stack version is at least 2.10
        /// </summary>
        public bool DfuRev21 { get { return VersionDfu >= 210; } }
        /// <summary>
        /// Indicates if the DFU Stack version is 2.00
        /// </summary>
        public bool DfuRev20 { get { return VersionDfu == 200; } }
    }

    /// <summary>
    /// Asynchronous command to device result for commands that do not return information, this is expected when not used with DFU devices for instance
    /// </summary>
    public class UpdateDeviceWithRequestAsyncResult : UpdateDeviceAsyncResult
    {
        /// <summary>
        /// With no arguments this is a success with no failed request and one try, reached through
        /// the chained constructors.
        /// </summary>
        public UpdateDeviceWithRequestAsyncResult() : this(DeviceError.NoError, UpgradeRequest.None) { }
        public UpdateDeviceWithRequestAsyncResult(DeviceError error) : this(error, UpgradeRequest.None, 1) { }
        public UpdateDeviceWithRequestAsyncResult(DeviceError error, int tries) : this(error, UpgradeRequest.None, tries) { }
        public UpdateDeviceWithRequestAsyncResult(DeviceError error, UpgradeRequest failedRequest) : this(error, failedRequest, 1) { }
        /// <summary>
        /// Every constructor of this class and its subclasses ends here. Tries is stored by the
        /// base unchanged, so a value of 0 or below is kept as given.
        /// </summary>
        public UpdateDeviceWithRequestAsyncResult(DeviceError error, UpgradeRequest failedRequest, int tries) : base(error, tries)
        {
            FailedRequest = failedRequest;
        }

        /// <summary>
        /// UpgradeRequest.None means no particular request was recorded as failing. That covers
        /// both successes and errors built without a request.
        /// </summary>
        public UpgradeRequest FailedRequest { get; private set; }
    }
}
