/*
 * Holds the application's fixed UI and status texts as getter-only static properties, and mirrors
 * them into a dictionary keyed by property name. Most properties return a literal; a few build
 * their text from other properties or keep a {0} slot for string.Format. The first access to any
 * static member runs the static constructor, which calls GetProperties. GetProperties reflects
 * over the class's public properties and adds each name and its current value to Lookup. Code can
 * therefore read a text through its property or by the property's name as a string key, and Lookup
 * holds a snapshot taken at type initialization.
 */
using System.Collections.Generic;

namespace Fennedor.Reactiv.Resources
{
	// /////////////////////////////////////////////////////////////////////////////////////////////////////
	// !!!! NEW UI STRING STANDARDS !!!! 
	// !!!! Any new string or new text component on a string here must be mark non-translatable! !!!
	// !!!! Otherwise, it'll break the language system/s, which is problematic !!!!
	// !!!! There should never be intermingling of runtime object strings (like SSIDs or user files/directorires) as these are not language text !!!!
	// !!!!
	// Please do not use get only for new references - switch to reactive properties to ensure UI consistency and utility in the future !!!! 
	// !!!!
	// /////////////////////////////////////////////////////////////////////////////////////////////////////

	public sealed class NonTranslatedStrings
	{
		/// <summary>
		/// Maps each public property name to the text it returned when the type was initialized.
		/// For example, key "GPU" gives "GPU", and key "Cloud_NoOneDrive" gives the
		/// already-composed sign-in message. The field is public and not readonly, so any caller
		/// can replace it or change its entries, after which they no longer match the properties.
		/// </summary>
		public static Dictionary<string, string> Lookup = new Dictionary<string, string>();

		/// <summary>
		/// Runs once, before the first access to any static member of the class, so Lookup is
		/// filled before other code can read it. An exception thrown inside, for example from a
		/// property returning null, surfaces as a TypeInitializationException, and the type stays
		/// unusable for the rest of the process.
		/// </summary>
		static NonTranslatedStrings()
		{
			// Static field initializers run before the static constructor body, so Lookup already
			// exists and is empty when GetProperties adds to it.
			GetProperties();
		}

		/// <summary>
		/// Each entry is a getter-only expression-bodied property, so reading it returns its text
		/// every time and nothing can assign to it. A new public property added here is picked up
		/// by GetProperties automatically and appears in Lookup under its own name.
		/// </summary>
		public static string RunFWInstaller => "Do you want to shutdown Reactiv and run the firmware installer application?";

		// Start splash screen

		public static string RegisteringShadowSenseService => "Registering ShadowSense service";
		public static string InitializingWebRTCServices => "Initializing WebRTC services";
		public static string VerifyingGraphicsCardRegistry => "Verifying graphics card registry";
		public static string CheckingTrayAppStatus => "Checking Tray App status";
		public static string InitializingAppWindow => "Initializing App Window";
		public static string LoadingPDFLicenses => "Loading PDf licenses";
		public static string VerifyingCacheFolders => "Verifying cache folders";
		public static string SettingCachePermissions => "Setting cache permissions";
		/// <summary>
		/// {0} is a composite-format placeholder that callers fill with string.Format, for example
		/// string.Format(NoReadPermission, path) puts the path where {0} stands. Shown without
		/// formatting, the braces appear literally.
		/// </summary>
		public static string NoReadPermission => "You don't have read permission on {0}";
		public static string CreatingAVServices => "Creating AV services";
		public static string LoadingDialogServices => "Loading dialog services";
		public static string LoadingFileWatcher => "Loading file watcher";
		public static string NoFileExtension => "No File Extension";
		public static string VerifyingShadowSense => "Verifying ShadowSense devices";
		public static string InitilizatingMediaItemTemplates => "Initilizating media item templates";
		public static string LoadingSettingsViews => "Loading settings views";
		public static string CreatingScreenMirrorServices => "Creating screen mirror services";
		public static string BootStrapperComplete => "Bootstrapper complete";
		public static string BootstrapperInit => "Bootstrapper OnStartup()";

		public static string SpreadsheetThemesSetup => "Spreadsheet themes setup";

		public static string LoadingSettings => "Loading settings";
		public static string InitializingWebComponents => "Initializing web components";
		public static string Custom => "Custom";
		public static string SocialMedia => "Social Media";
		public static string OptimizedFor => "Optimized For:";

		public static string ConfigureLogging => "Configure Logging";
		public static string LoadingServices => "Loading Services";
		public static string InitAppWindow => "Init App Window";
		public static string InitWindowManager => "Init Window Manager";
		public static string ConfigureFilePaths => "Configure File Paths";
		public static string SetupExceptionHandling => "Setup Global Exception Handler";
		public static string SetupAudioVideoDeviceService => "Initializing A/V service";

		public static string SetupPermissions => "Setting I/O Permissions";

		/// <summary>
		/// %username% is plain text here; nothing in this class expands it as an environment
		/// variable.
		/// </summary>
		public static string NetworkUserNameHelpMessage => "Active Directory user = %username%";

		// End splash screen

		// Control panel
		public static string LoadingPresentation => "Loading...";
		public static string UnlockingPresentation => "Unlocking...";
		public static string LoadingPublicPresentation => "Loading Presentations...";
		public static string LoadingMarketplacePresentations => "Loading marketplace...";

		/// <summary>
		/// Returns the same text as LoadingPresentation. Values may repeat because Lookup is keyed
		/// by property name, not by text, so searching Lookup by value can match several keys.
		/// </summary>
		public static string Loading => "Loading...";
		public static string SortingPresentations => "Sorting...";
		public static string CheckingDriveList => "Checking Drive List";
		public static string PreparingPresentationModel => "Preparing model";
		public static string PreparingNewPresentationDialog => "Preparing dialog";
		public static string PreparingUserSignIn => "Preparing user sign in";
		public static string ErrorLoadingContent => "Error Loading Content";
		public static string LoadingLobby => "Loading Lobby...";
		public static string OpeningFileExplorer => "Opening explorer";
		// End control panel

		public static string CheckingNetworkConnection => "Checking network";
		public static string GoingToSleep => "Going to sleep";
		public static string ReturningToHomeScreen => "Returning home";

		public static string SavingScribbleState => "Saving SCRIBBLE";
		public static string SavingStageState => "Saving STAGE";
		public static string ClearingStageBackground => "Clearing background";
		public static string SelectBackground => "Select background";

		public static string SelectBrandingImage => "Select Branding Image";

		public static string SelectImage => "Select image";
		public static string SelectMedia => "Select media";
		public static string SavingPresentationTimestamp => "Saving timestamp";

		// Errors
		public static string PleaseCloseAllScreenMirrorConnections => "Please close all Screen Mirror connections.";

		public static string RemoteReceiveRequiresWorkspace => "To receive a file or a web page, you must be in a workspace.";

		// Help
		public static string Activation_KeyRevoked => "Key is Revoked";
		public static string Crash_ReportSendFailed => "Message failed";

		public static string Crash_ReportSentMessage => "Report sent. Please contact support@product.example for further assistance";
		public static string ReactivVersion => "Reactiv Version";
		public static string MachineName => "Machine Name";
		public static string ComputerID => "Computer ID";
		public static string WindowsOS => "Windows OS";
		public static string WindowsBuild => "Windows Build";
		public static string Activation_InstalledUiCulture => "Installed UI Culture";
		public static string ClrVersion => "CLR Version";
		public static string Is64Bit => "Is 64 Bit";
		public static string Memory => "Memory";
		public static string Activation_TotalPhysical => "Total Physical";
		public static string Activation_AvailablePhysical => "Available Physical";
		public static string Activation_TotalVirtual => "Total Virtual";
		public static string Activation_AvailableVirtual => "Available Virtual";
		public static string Activation_RedeemCoupon => "Redeem Coupon";
		public static string Activation_Entercoupon => "Enter coupon";
		public static string Activation_CouponCode => "Coupon Code";
		public static string Activation_DetectHardware => "Detect Hardware";
		public static string Activation_SelectMonitor => "Select Monitor";
		public static string Activation_DownloadingUpdate => "Downloading update... please wait...";

		// Hardware info
		public static string AVGroups => "Groups";
		public static string AvailableDevices => "Devices";
		public static string MaxResolution => "Max Resolution";
		public static string Manufacturer => "Manufacturer";
		public static string Processor => "Processor";
		public static string Processors => "Processors";
		public static string ProcessorName => "Processor Name";
		public static string CpuCaption => "Cpu Caption";

		public static string MaxClockSpeed => "Max Clock Speed";
		public static string Cores => "Cores";
		public static string PowerManagement => "Power Management";
		public static string Model => "Model";
		public static string ModelName => "Model Name";
		public static string DriverVersion => "Version";
		public static string TouchSerial => "Serial Number";
		public static string Monitor => "Monitor";
		public static string VendorName => "Vendor Name";
		public static string VendorCode => "Vendor Code";
		/// <summary>
		/// Returns the same label as Model, just as TouchSerial matches SerialNumber; the shown
		/// labels coincide while the Lookup keys stay distinct.
		/// </summary>
		public static string ManufacturerProductCode => "Model";
		public static string ProductCode => "Product Code";
		public static string SerialNumber => "Serial Number";
		public static string Width => "Width";
		public static string Height => "Height";
		public static string DotsPerInchX => "Dots Per Inch X";
		public static string DotsPerInchY => "Dots Per Inch Y";
		public static string VideoCard => "Video Card";
		public static string VideoCards => "Video Cards";
		// End Hardware info

		// AV Config
		public static string CameraMask => "Camera Mask";
		public static string SelectCamera => "Select Camera";
		public static string NoCamera => "No Camera";
		// End AV Config

		public static string Default => "Default";
		public static string Circle => "Circle";
		public static string Square => "Square";
		/// <summary>
		/// An identifier cannot contain a colon, so the label 4:3 is exposed under the name
		/// Rect4_3, which is also its Lookup key.
		/// </summary>
		public static string Rect4_3 => "4:3";
		public static string Sort => "Sort";
		public static string Name => "Name";

		// Cast Receivers
		public static string OSDConnected => "Supported Display Connected";
		public static string OSDCorrectFirmware => "Supported Display Firmware Version";
		public static string OSDDisplayConnectionEstablished => "Display Connection Established";
		public static string OSDDisplayConnectionFailed => "Display Connection Failed";
		public static string OSDDisplaySupportDetected => "Display Supported";
		public static string OSDDisplaySupportNotDetected => "Display Not Supported";
		public static string OSDIncorrectFirmware => "Unsupported Display Firmware Version";
		public static string OSDLoadSettings => "Load Defaults";
		public static string OSDMenu => "Display Controls";
		public static string OSDSaveSettings => "Save Defaults";
		public static string OSDShadowSenseAuxiliaryPortsDisabled => "ShadowSense Auxiliary Ports Disabled or Unsupported";
		public static string OSDShadowSenseAuxiliaryPortsEnabled => "ShadowSense Auxiliary Port(s) Enabled";
		public static string System_RemoteConnect_AirPlay => "Airplay";
		public static string System_RemoteConnect_Miracast => "Miracast";
		public static string System_RemoteConnect_Chromecast => "Chromecast";
		// End Cast Receivers

		public static string System_SignIn_PasswordStrength => "Password Strength";
		/// <summary>
		/// One string holding six labels, each separated by a comma and a space, ordered from None
		/// to Very Strong. Nothing here splits it, so Lookup stores it whole under a single key.
		/// </summary>
		public static string System_SignIn_PasswordStrengthList => "None, Very Weak, Weak, Medium, Strong, Very Strong";

		public static string TestPlayback => "Test playback";
		public static string KeyboardInofPopup_NoServiceErrorText => "Configuration Service is Not Running.";
		public static string OfflineActivation => "Offline Activation";
		public static string OfflineDeactivation => "Offline Deactivation";
		public static string Activation_InvalidCode => "Entered code is invalid.";
		public static string Activation_OfflineActivationHelp1 => "1: Copy above to https://portal.product.example//util";
		public static string Activation_OfflineActivationHelp2 => "2: In next page, paste response code and press Activate.";
		public static string Activation_OfflineActivationHelpTitle => "Offline activation is a 2-step process:";
		public static string Activation_OfflineActivationTitle => "Reactiv - Offline Activation";
		public static string Activation_OfflineDeactivationHelp1 => "1: Deactivate locally. This will generate a deactivation code.";
		public static string Activation_OfflineDeactivationHelp2 => "2: Enter code in https://portal.product.example/util. This will free the license for use on another machine.";
		public static string Activation_OfflineDeactivationHelpTitle => "Offline deactivation is a 2-step process:";
		public static string Activation_OflineTrialLicenseNotSupported => "Ofline activation of trial licenses is not supported";
		public static string OfficeCorrupted => "Microsoft Office may be corrupted. Please reinstall.";
		public static string CopyGeneratedCode => "Copy generated code";
		public static string DeactivationCode => "Deactivation Code";
		public static string GenerateActivationRequest => "Generate Activation Request";
		public static string GenerateDeactivationRequest => "Generate Deactivation Request";

		public static string SelectFile => "Select File";
		public static string SelectFolder => "Select Folder";
		public static string SelectAll => "Select All";
		public static string AddFolder => "Add Folder";

		public static string O365ErrorSigningIn => "Can't load Sign-in component.";
		public static string CurrentCalendar => "Current Calendar";
		public static string Refresh => "Refresh";

		// Huddle
		public static string Huddle => "HUDDLE";

		// Takeover popup
		public static string ReactivStage => "Reactiv STAGE";
		public static string ReactivScribble => "Reactiv SCRIBBLE";
		public static string ReactivPITCH => "Reactiv PITCH";
		public static string SpeechLobbySelectToPresent => "Select Media or Device to Present";
		public static string SpeechLobbySelectLayout => "Select Layout";

		// Open meeting popup
		public static string Zoom => "Zoom";
		public static string MicrosoftTeams => "Microsoft Teams";
		public static string GoogleMeet => "Google Meet";
		public static string CiscoWebex => "Cisco Webex";
		public static string Microsoft_Folders => "Office 365 Folders";
		public static string Office365 => "Office 365";

		public static string Overdue => "overdue";
		/// <summary>
		/// The "(s)" suffix lets one text serve both singular and plural counts, as with Hours and
		/// Days below.
		/// </summary>
		public static string Minutes => "minute(s)";
		public static string Hours => "hour(s)";
		public static string Days => "day(s)";

		public static string Network => "Network";
		public static string NetworkConnectionLost => "Network or VPN connection lost.";
		/// <summary>
		/// The three Active_Directory_ properties share the text "Active Directory", and the three
		/// Microsoft_OneDrive_ properties share "Office 365". Each still gets its own Lookup key.
		/// </summary>
		public static string Active_Directory_Workspaces => "Active Directory";
		public static string Active_Directory_Content => "Active Directory";
		public static string Active_Directory_Whiteboards => "Active Directory";
		public static string Microsoft_OneDrive_Workspaces => "Office 365";
		public static string Microsoft_OneDrive_Whiteboards => "Office 365";
		public static string Microsoft_OneDrive_Content => "Office 365";
		public static string Microsoft_AllowSignIn => "Allow Office 365 Sign In";
		public static string ActiveDirectory => "Active Directory";
		public static string NetworkPaths => "Network Paths";
		public static string CrashId => "Crash ID";
		public static string BiosID => "BIOS ID";
		public static string ThumbnailsReset => "Thumbnails Reset";
		public static string ThumbnailCreationFailed => "Thumbnail creation failed";
		/// <summary>
		/// Like NoReadPermission, carries a {0} slot that string.Format fills.
		/// </summary>
		public static string UnableToAccess => "Unable to read {0}";

		public static string StickyNoteTextHint => "Double click to edit";

		// Start bar 
		public static string ProgressBar_App_Updater => "Starting App Updater";
		public static string ProgressBar_App_Update_Primary_Screen => "Updating Primary Screen";
		public static string ProgressBar_App_Update_StartingScreenMirrorService => "Starting Screen Mirror Service";
		public static string ProgressBar_App_Update_Cast_Screen => "Updating Cast Screen";
		public static string ProgressBar_App_Starting_Airplay_Server => "Starting Airplay Server";
		public static string ProgressBar_App_Starting_Miracast_Server => "Starting Miracast Server";
		public static string ProgressBar_App_Starting_Chromecast_Server => "Starting Chromecast Server";

		public static string DocumentIsEmpty => "Document is empty";
		/// <summary>
		/// The \n escape splits the message into two lines wherever the display honors line breaks.
		/// </summary>
		public static string UpdateFailed => "Upgrade failed – Possible IT restriction please uninstall and reinstall latest version from https://product.example/download/ \nContact support@product.example for additional help";

		// Cask pane
		public static string FloatingControlToolbarTitle => "Sessions";
		public static string MyNetworkFolders => "My Network Folders";
		public static string MyCloudFolders => "My Cloud Folders";
		public static string SharedLibraryFolders => "Shared Library Folders";

		// Setting
		public static string IncludedFolders => "Included folders";
		public static string IncludePublicFolders => "Include public folders";
		public static string IncludeActiveDirectoryFolders => "Include Active Directory folders";
		public static string SharedMediaSettings_Subtitle => "Add folders that contain commonly used files like brochures, videos and presentations that are needed in any of your meetings.";

		// Meeting entry popup
		public static string MeetingDialog_JoinMeeting => "Join Meeting";
		public static string MeetingDialog_StartMeeting => "Start Meeting";
		public static string DontShowThisAgain => "Don't show this again";

		/// <summary>
		/// The $ prefix has no interpolation holes, so the text is returned exactly as written,
		/// including the double space after the first period. That text is what the parsing relies
		/// on.
		/// </summary>
		public static string CameraAVNotFound => $"ERROR: Can't start camera.  Camera cannot be found."; // Message prefix is used by error message parse
		public static string Activation_FailedToConnect => "Failed to connect to server";

		public static string RestartReactiv => "Restart Reactiv";
		public static string None => "None";
		public static string WindowsDefault => "Windows Default";
		public static string DefaultAudio => "Default Audio";

		public static string DragAndDropSingleFile => "Can only drag and drop a single file.";
		public static string StageFileCorrupted => "STAGE File Corrupted";
		public static string FolderDataFileCorrupted => "Folder Data File Corrupted";

		public static string System_DomainSettings_CustomPermissions => "Custom network user permissions";

		public static string CantRenameFile => "Can't rename file";
		public static string CantRenameFolder => "Can't rename folder";

		public static string System_DomainSettings_CanChangeImage => "Users can change their profile image";

		public static string System_UserSettings_MoveProjectRootMessage => "Please migrate user project files as needed. Signed in users need to sign out to see a change.";
		public static string System_DomainSettings_ChangeNetworkCredentials => "Change or set Reactiv's Network Credentials";

		public static string SignInDialog_NoServicesMessage => "Network and Cloud services have been disabled.";

		public static string CreatedByReactiv => "Created by Reactiv";
		public static string ModifiedByReactiv => "Modified by Reactiv";

		public static string CloudFolders => "Cloud Folders";

		public static string Cloud_CantSignIn => "Can't sign you in.";
		public static string SignInError => "Sign-in error";
		public static string PleaseSeeYourAdmin => "Please see your admin";
		// {0} = account
		public static string Cloud_NoOneDrive => $"{SignInError}:\n\n{{0}} does not have a OneDrive associated with it.";
		/// <summary>
		/// Same pattern: {{0}} becomes a literal {0} for a later string.Format, and \\ becomes one
		/// backslash so the text reads H:\ drive. PleaseSeeYourAdmin is appended after a blank
		/// line.
		/// </summary>
		public static string Network_NoHDrive => $"{{0}} is missing an H:\\ drive and no shared drive is defined\n\n{PleaseSeeYourAdmin}";

		public static string System_Cloud_CantSignIn => "Can't sign you in.";

		public static string StandControlsNotDetected => "Stand Controls Not Detected";
		public static string DisconnectFromMeeting => "Disconnect from Meeting";

		public static string Meeting_Details_Header => "Huddle Meeting Details";

		public static string FileExplorer_OnDemandMessage => "Content downloaded on demand";
		public static string FileExplorer_EditFolderButton => "Edit Folder";

		public static string FileExplorer_SetAsBackground => "Set as background";
		public static string FileExplorer_SetFolderPreview => "Set Folder Preview";
		public static string Hotspot_Title => "Hotspot Settings";
		public static string Launcher_CloudWorkspaces => "Cloud Workspaces";
		public static string Launcher_OneDriveWorkspaces => "OneDrive Workspaces";
		public static string PublicMeeting => "Public Meeting";
		public static string StandControl => "Stand Controls";

		public static string System_CloudSettings_MicrosoftSignin => "Allow Microsoft sign in";
		public static string System_CloudSettings_Permissions => "Cloud Permissions";
		public static string System_CloudSettings_Subtitle => "Cloud presentations are hosted on various cloud service platforms such as OneDrive, Google Drive and OneBox";

		public static string System_SignIn_DisabledCloudSignIn => "Cloud sign in has been disabled";
		public static string System_SignIn_DisabledUserSignIn => "User sign in has been disabled";

		public static string HuddleIdSaved => "HUDDLE meeting ID saved.";
		public static string HuddleIdUnregistered => "HUDDLE meeting ID unregistered.";
		public static string HuddleIdHeader => "Select Permanent Meeting ID:";
		public static string MeetingId => "Meeting ID";
		public static string PermanentMeetingId => "Permanent Meeting ID";
		public static string Generate => "Generate";
		public static string Register => "Register";
		public static string Unregister => "Unregister";
		public static string UsbDriveDisconnected => "USB drive disconnected";
		public static string ExitPresentation => "Exit presentation?";

		public static string StartMeeting => "Start Meeting";
		public static string CantOpenMeeting => "Can't open meeting";
		public static string SelectFromMenu => "Select From Menu";
		public static string WorkspaceAlreadyExists => "Workspace already exists.";
		public static string GPU => "GPU";
		public static string TeamSaveFailed => "Team save failed.";
		public static string TeamSaveSuccess => "Team saved successfully.";
		public static string Windows_Settings => "Windows Settings";

		public static string ImageFiles => "Image Files";
		public static string VideoFiles => "Video Files";
		public static string AudioFiles => "Audio Files";

		public static string Pagination => "Pagination";

		/// <summary>
		/// Public, so other code can call it again. A second call would re-add names already
		/// present, and Dictionary.Add then throws ArgumentException. The static constructor calls
		/// it against the empty dictionary.
		/// </summary>
		public static void GetProperties()
		{
			// The class has an implicit public parameterless constructor. The instance carries no
			// state and serves only as the target object passed to PropertyInfo.GetValue.
			NonTranslatedStrings notransStrings = new NonTranslatedStrings();

			// GetProperties with no binding flags returns public instance and static properties,
			// so every static text property above is included. Non-public properties and fields
			// such as Lookup are not. The order of the returned array is not guaranteed, so
			// Lookup's insertion order carries no meaning.
			System.Reflection.PropertyInfo[] properties = notransStrings.GetType().GetProperties();

			foreach (var p in properties)
			{
				// The key is the bare property name, for example "Activation_KeyRevoked", with no
				// class prefix.
				string name = p.Name;
				// For a static property the instance argument is ignored and the getter simply
				// runs, so interpolated properties are evaluated here exactly once for Lookup. A
				// getter returning null would make ToString throw NullReferenceException, which
				// aborts type initialization.
				string value = p.GetValue(notransStrings).ToString();
				// Property names are unique within one class, so a single pass never collides. Add
				// only throws when this runs again over an already filled dictionary.
				Lookup.Add(name, value);
			}
		}
	}
}
