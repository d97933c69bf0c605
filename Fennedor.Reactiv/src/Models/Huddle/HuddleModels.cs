/*
 * Holds a meeting-room identity that raises ReactiveUI change notifications, plus plain holders
 * for printer, audio, video and eraser settings. MeetingRoomID reads and writes JSON under key
 * names that differ from its property names, so the JsonProperty strings decide the stored format.
 * Its static helpers build default organization and room names from the environment, each with its
 * own fallback when the lookup throws.
 */
using Newtonsoft.Json;
using ReactiveUI;
using System;



namespace Fennedor.Reactiv.Models.Huddle
{
    public class MeetingRoomID : ReactiveObject
    {
        /// <summary>
        /// The JSON key differs from the property name; changing the attribute string changes which
        /// key is read and written, while renaming the property alone does not.
        /// </summary>
        [JsonProperty("DeviceName")]
        public string OrganizationName
        {
            get => organizationName;
            set => this.RaiseAndSetIfChanged(ref organizationName, value);
        }
       
       
        [JsonProperty("DeviceEmail")]
        public string OrganizationEmail 
        { 
            get => organizationEmail;
            set => this.RaiseAndSetIfChanged(ref organizationEmail, value);
        }


        /// <summary>
        /// Json.NET matches this key string exactly as spelled, so readers and writers of the
        /// stored data must use the same spelling.
        /// </summary>
        [JsonProperty("MeeetingRoomName")]
        public string MeetingRoomName
        {
            get => meetingRoomName;
            set => this.RaiseAndSetIfChanged(ref meetingRoomName, value);
        }

        private string organizationName;
        private string organizationEmail;
        private string meetingRoomName;
        private string laptopPhoneNumber;

        private string laptopOwnerName;

        /// <summary>
        /// Assignments go through the setters, so each raises a change notification.
        /// LaptopPhoneNumber and LaptopOwnerName are not set here and stay null.
        /// </summary>
        public MeetingRoomID(string organizationName, string organizationEmail, string meetingRoomName)
        {
            MeetingRoomName = meetingRoomName;
            OrganizationName = organizationName;
            OrganizationEmail = organizationEmail;
        }

        [JsonProperty("LaptopPhoneNumber")]
        public string LaptopPhoneNumber { 
            get => laptopPhoneNumber;
            set => this.RaiseAndSetIfChanged(ref laptopPhoneNumber, value);
        }

        [JsonProperty("LaptopOwnerName")]
        public string LaptopOwnerName
        {
            get => laptopOwnerName;
            set => this.RaiseAndSetIfChanged(ref laptopOwnerName, value);
        }


        /// <summary>
        /// Only the two listed exceptions fall back to "Fennedor"; any other exception from the
        /// domain lookup propagates to the caller.
        /// </summary>
        public static string DefaultOrganizationName()
        {
            try
            {
                return Environment.UserDomainName;
            }
            catch (PlatformNotSupportedException)
            {
                return "Fennedor";
            }
            catch (System.InvalidOperationException)
            {
                return "Fennedor";
            }
        }

        /// <summary>
        /// Any exception from the machine-name lookup gives a random GUID in "N" format, which is
        /// 32 hex digits with no hyphens, upper-cased. Each failing call returns a different name.
        /// </summary>
        public static string DefaultMeetingRoomName()
        {
            try
            {
                return Environment.MachineName;
            }
            catch (Exception)
            {
                return Guid.NewGuid().ToString("N").ToUpper();
            }
        }


    }

    /// <summary>
    /// Unlike MeetingRoomID, this and the following settings classes are plain objects that raise
    /// no change notifications.
    /// </summary>
    public class PrinterDetails
    {
        public PrinterDetails(string printerName)
        {
            PrinterName = printerName;
        }
        public string PrinterName { get; set; }
    }

    public class AudioSettings
    {
        /// <summary>
        /// Volume is stored as given; nothing here checks its range.
        /// </summary>
        public AudioSettings(int volume, string inputDevice, string outputDevice)
        {
            Volume = volume;
            InputDevice = inputDevice;
            OutputDevice = outputDevice;
        }
        public int Volume { get; set; }
        public string InputDevice { get; set; }
        public string OutputDevice { get; set; }
    }

    public class VideoSettings
    {
        public VideoSettings(string device)
        {    
            Device = device;        
        }
        public string Device { get; set; }
    }

    public class EraserSettings
    {
        public EraserSettings(string eraserType)
        {
            EraserType = eraserType;
        }
        public string EraserType { get; set; }
    }
}
