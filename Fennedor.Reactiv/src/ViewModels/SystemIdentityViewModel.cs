/*
 * Edits the identity a device presents, stored in
 * PlayerSettings.HuddleSettingsModel.MeetingRoomId. AppInfo.Instance.IsIwbSku picks one of two
 * modes: organization plus meeting room, or laptop owner, organization, phone and email. The
 * constructor fills blank identities with defaults taken from the license user name and loads the
 * fields. It keeps DeviceName rebuilt by BuildDeviceName whenever the two relevant name fields
 * change. Two commands call SetIWBDeviceIdentity or SetPRODeviceIdentity, which either write
 * trimmed values back to the settings and confirm with a message box, or mark the blank fields
 * through the Valid* properties.
 */
namespace Fennedor.Reactiv.ViewModels
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Reactive;
	using System.Reactive.Disposables;
	using System.Reactive.Linq;
	using System.Threading.Tasks;
	using System.Windows.Controls;

	using Microsoft.Win32;
	using ReactiveUI;
	using Splat;

	using Fennedor.Helpers;
	using Fennedor.Reactiv.Models.Huddle;
	using Fennedor.Reactiv.Services.Licensing;
	using Fennedor.Services;
	using Fennedor.Services.WindowsServices;

	[SuppressMessage("Performance", "CA1801:Review unused parameters", Justification = "<Pending>")]

	public class SystemIdentityViewModel : SettingsSelectionBase, IDisposable
	{
		/// <summary>
		/// Selects which argument BuildDeviceName truncates when both names are present. The other
		/// is kept and is only cut when it alone exceeds 25 characters.
		/// </summary>
		public enum ShortenFirst
		{
			Name1,
			Name2,
		}
		private bool disposed;
		private CompositeDisposable disposables = new CompositeDisposable();

		public AppInfo AppInfo { get; } = AppInfo.Instance;
		private MeetingRoomID _MeetingRoomID;
		private string _LaptopName;
		private string _LaptopEmail;
		private string _LaptopOrganizationName;
		/// <summary>
		/// Validation flags start true, so no field shows as invalid before the first apply
		/// attempt.
		/// </summary>
		private bool _ValidLaptopNameEntry = true;
		private bool _ValidLaptopOrganizationNameEntry = true;
		private bool _ValidMeetingRoomNameEntry = true;
		private bool _ValidOrganizationNameEntry = true;
		private string _LaptopPhoneNumber;
		private string deviceName;
		private string _MeetingRoomName;
		private string _OrganizationName;
		private string _OrganizationEmail;

		[Obsolete("Only use for design mode support")]
		public SystemIdentityViewModel() : this(new PlayerSettings())
		{
		}

		/// <summary>
		/// It is static because it is evaluated in the base constructor call, before the instance
		/// exists. It returns the title key for the current SKU.
		/// </summary>
		private static string GetIdentitySettingsTitle()
		{
			if (AppInfo.Instance.IsIwbSku)
				return "System_Identity_Title";
			return "System_Identity_Title_Laptop";
		}

		public SystemIdentityViewModel(PlayerSettings playerSettings)
			: base(playerSettings, GetIdentitySettingsTitle(), "Account", false)
		{
			this.MeetingRoomID = playerSettings.HuddleSettingsModel.MeetingRoomId;
			// Runs before the fields are loaded, and may write defaults both into the settings and
			// into this instance's properties.
			EnsureReactivIdentityName(this);
			if (AppInfo.Instance.IsIwbSku)
			{
				this.OrganizationName = this.MeetingRoomID.OrganizationName;
				this.OrganizationEmail =this.MeetingRoomID.OrganizationEmail;
				this.MeetingRoomName = this.MeetingRoomID.MeetingRoomName;
				this.DeviceName = BuildDeviceName(this.MeetingRoomName, this.OrganizationName);

				// WhenAnyValue emits the current pair on subscribe and again when either name
				// changes, so DeviceName follows every edit.
				this.WhenAnyValue(x => x.MeetingRoomName, x => x.OrganizationName)
					.ObserveOn(RxApp.MainThreadScheduler)
					.Subscribe(x =>
					{
						this.DeviceName = BuildDeviceName(x.Item1, x.Item2);
					}).DisposeWith(this.disposables);
			}
			else
			{
				LaptopName = playerSettings.HuddleSettingsModel.MeetingRoomId.LaptopOwnerName;
				if (string.IsNullOrWhiteSpace(LaptopName))
					LaptopName = "Reactiv";
				LaptopOrganizationName = this.MeetingRoomID.OrganizationName;
				LaptopEmail = this.MeetingRoomID.OrganizationEmail;
				LaptopPhoneNumber = this.MeetingRoomID.LaptopPhoneNumber;

				this.DeviceName = BuildDeviceName(LaptopName, LaptopOrganizationName);

				this.WhenAnyValue(x => x.LaptopName, y => y.LaptopOrganizationName)
					.ObserveOn(RxApp.MainThreadScheduler)
					.Subscribe(x =>
					{
						this.DeviceName = BuildDeviceName(x.Item1, x.Item2);
					}).DisposeWith(this.disposables);
			}
			// The keyboard page title is set on a thread pool task whose result is discarded with
			// Forget, so the constructor does not wait for it.
			Task.Run(() =>
			{
				ServiceManager.Keyboard.SetPageTitle(DeviceName);
			}).Forget();

			// Both commands pass the current property values, so the Set methods receive what is
			// currently in the form.
			SetDeviceIdentityDetails = ReactiveCommand.CreateFromTask(async () =>
			{
				await SetIWBDeviceIdentity(this.OrganizationName, this.MeetingRoomName);
			}).DisposeWith(this.disposables);
			SetLaptopIdentityDetails = ReactiveCommand.CreateFromTask(async () =>
			{
				await SetPRODeviceIdentity(this.LaptopName, this.LaptopOrganizationName, this.LaptopPhoneNumber, this.LaptopEmail);
			}).DisposeWith(this.disposables);

			this.WhenActivated(waDisposable =>
			{
				IDisposable updateReferenceMeetingConfiguration = null;

				var scrollHost = Locator.Current.GetService<SystemSettingsViewModel>();
				scrollHost.ScrollBarVisibility = ScrollBarVisibility.Auto;
				// The action runs when the activation scope is disposed, that is on deactivation.
				// It discards unapplied edits to organization name, organization email and meeting
				// room name. Laptop fields are not restored.
				updateReferenceMeetingConfiguration = Disposable.Create(() =>
				{
					this.OrganizationName = playerSettings.HuddleSettingsModel.MeetingRoomId.OrganizationName;
					this.OrganizationEmail = playerSettings.HuddleSettingsModel.MeetingRoomId.OrganizationEmail;
					this.MeetingRoomName = playerSettings.HuddleSettingsModel.MeetingRoomId.MeetingRoomName;
				});
				updateReferenceMeetingConfiguration.DisposeWith(waDisposable);


				return;
			});
		}

		/// <summary>
		/// Passing null makes EnsureReactivIdentityName resolve the view model from the locator.
		/// </summary>
		public static void EnsureReactivIdentityNameAtFirstStart()
		{
			EnsureReactivIdentityName(null);
		}

		private static void EnsureReactivIdentityName(SystemIdentityViewModel sysIdentityVM)
		{
			// Returns the first space-separated word of the license user name together with
			// "Reactiv", so "First Last" gives ["First", "Reactiv"]. It returns null when there is
			// no licensing service, no user name, or the name starts with a space.
			string[] GetDefaults()
			{
				var licensingService = Locator.Current.GetService<LicensingService>();
				var user = licensingService?.SuiteKeyData?.UserName;
				if (user != null && !string.IsNullOrWhiteSpace(user))
				{
					var splitUser = user.Split(' ');
					if (splitUser.Length > 0)
					{
						if (!string.IsNullOrWhiteSpace(splitUser[0]))
						{
							return new string[] { splitUser[0], "Reactiv" };
						}
					}
				}
				return null;
			}
			sysIdentityVM ??= Locator.Current.GetService<SystemIdentityViewModel>();

			var playerSettings = Locator.Current.GetService<PlayerSettings>();
			var win = playerSettings.HuddleSettingsModel.MeetingRoomId;

			if (AppInfo.Instance.IsIwbSku)
			{
				// If either field is blank, both are replaced, even one that was already set: the
				// meeting room takes the user's first name and the organization takes "Reactiv".
				// With no defaults nothing changes.
				if (string.IsNullOrWhiteSpace(win.OrganizationName) || string.IsNullOrWhiteSpace(win.MeetingRoomName))
				{

					var defaults = GetDefaults();
					if (defaults == null)
						return;
					var meeting = defaults[0];
					var org = defaults[1];
					sysIdentityVM.MeetingRoomName = meeting;
					sysIdentityVM.OrganizationName = org;
					win = playerSettings.HuddleSettingsModel.MeetingRoomId;
					win.MeetingRoomName = meeting;
					win.OrganizationName = org;
				}
			}
			else
			{
				// Laptops follow the same rule: the owner name takes the user's first name and the
				// organization takes "Reactiv".
				if (string.IsNullOrWhiteSpace(win.OrganizationName) || string.IsNullOrWhiteSpace(win.LaptopOwnerName))
				{
					var defaults = GetDefaults();
					if (defaults == null)
						return;
					var user = defaults[0];
					var org = defaults[1];
					sysIdentityVM.LaptopName = user;
					sysIdentityVM.LaptopOrganizationName = org;
					win = playerSettings.HuddleSettingsModel.MeetingRoomId;
					win.LaptopOwnerName = user;
					win.OrganizationName = org;

				}
			}
		}

		/// <summary>
		/// This method is intended to set identity and its related configuration used to identity particular machine/pc/server/laptop as organization and its user name
		/// </summary>
		public async Task SetPRODeviceIdentity(string laptopName, string laptopOrgName, string phoneNumber, string email)
		{
			var playerSettings = Locator.Current.GetService<PlayerSettings>();
			// The arguments are copied into the bound properties first, so the form shows them
			// whatever the outcome.
			this.LaptopName = laptopName;
			this.LaptopOrganizationName = laptopOrgName;
			this.LaptopPhoneNumber = phoneNumber;
			this.LaptopEmail = email;

			// Only owner name and organization are required. Phone number and email are stored
			// unchecked.
			if (!(string.IsNullOrWhiteSpace(this.LaptopName) || string.IsNullOrWhiteSpace(this.LaptopOrganizationName)))
			{
				var svm = Locator.Current.GetService<SettingsViewModel>();
				// The settings window is kept from closing until the confirmation box is
				// dismissed.
				svm?.SetWindowClosable(false);
				ValidLaptopNameEntry = true;
				ValidLaptopOrganizationNameEntry = true;
				
				// Trimming comes after validation, which already rejects whitespace-only values,
				// so a trimmed name is never empty.
				this.LaptopName = this.LaptopName.Trim();
				this.LaptopOrganizationName = LaptopOrganizationName.Trim();
				playerSettings.HuddleSettingsModel.MeetingRoomId.LaptopOwnerName = this.LaptopName;
				// The laptop email goes into OrganizationEmail, the same slot the meeting room
				// mode uses.
				playerSettings.HuddleSettingsModel.MeetingRoomId.OrganizationEmail = this.LaptopEmail;
				playerSettings.HuddleSettingsModel.MeetingRoomId.OrganizationName = this.LaptopOrganizationName;
				playerSettings.HuddleSettingsModel.MeetingRoomId.LaptopPhoneNumber = this.LaptopPhoneNumber;

				var msg = Locator.Current.GetService<IStandardMessageBoxService>();
				await msg.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SettingsHaveBeenApplied"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);
				svm?.SetWindowClosable(true);
			}
			else
			{
				// On failure each flag reflects its own field, so only the blank inputs are marked
				// invalid.
				if (string.IsNullOrWhiteSpace(LaptopName))
					ValidLaptopNameEntry = false;
				else
					ValidLaptopNameEntry = true;
				if (string.IsNullOrWhiteSpace(LaptopOrganizationName))
					ValidLaptopOrganizationNameEntry = false;
				else
					ValidLaptopOrganizationNameEntry = true;
			}
		}

		/// <summary>
		/// This method is intended to set identity and its related configuration used to identity particular machine/pc/server/laptop as organization and its room name
		/// </summary>
		public async Task SetIWBDeviceIdentity(string orgName, string meetingRoomName)
		{
			var playerSettings = Locator.Current.GetService<PlayerSettings>();
			this.OrganizationName = orgName;
			this.MeetingRoomName = meetingRoomName;
			// Both names are required. The organization email is not a parameter and is written
			// from the current property value.
			if (!string.IsNullOrWhiteSpace(this.OrganizationName) && !string.IsNullOrWhiteSpace(this.MeetingRoomName))
			{
				var svm = Locator.Current.GetService<SettingsViewModel>();
				svm?.SetWindowClosable(false);
				ValidOrganizationNameEntry = true;
				ValidMeetingRoomNameEntry = true;
				this.OrganizationName = this.OrganizationName.Trim();
				this.MeetingRoomName = this.MeetingRoomName.Trim();
				playerSettings.HuddleSettingsModel.MeetingRoomId.OrganizationName = this.OrganizationName;
				playerSettings.HuddleSettingsModel.MeetingRoomId.OrganizationEmail = this.OrganizationEmail;
				playerSettings.HuddleSettingsModel.MeetingRoomId.MeetingRoomName = this.MeetingRoomName;

				// The page title is refreshed in the background from DeviceName.
				Task.Run(() =>
				{
					ServiceManager.Keyboard.SetPageTitle(DeviceName);
				}).Forget();

				var msg = Locator.Current.GetService<IStandardMessageBoxService>();
				await msg.ShowMessageBoxAsync(LocalizationProviderHelper.GetLocalizedValue<string>("SettingsHaveBeenApplied"), StandardMessageBoxButton.OK, StandardMessageBoxImage.Information, true);
				svm?.SetWindowClosable(true);
			}
			else
			{
				// As in the laptop path, only the blank fields are flagged.
				if (string.IsNullOrWhiteSpace(OrganizationName))
					ValidOrganizationNameEntry = false;
				else
					ValidOrganizationNameEntry = true;
				if (string.IsNullOrWhiteSpace(MeetingRoomName))
					ValidMeetingRoomNameEntry = false;
				else
					ValidMeetingRoomNameEntry = true;
			}
		}
		public MeetingRoomID MeetingRoomID
		{
			get { return _MeetingRoomID; }
			set { this.RaiseAndSetIfChanged(ref _MeetingRoomID, value); }
		}
		public ReactiveCommand<Unit, Unit> SetDeviceIdentityDetails { get; private set; }
		public ReactiveCommand<Unit, Unit> SetLaptopIdentityDetails { get; private set; }
		public string LaptopName
		{
			get { return _LaptopName; }
			set { this.RaiseAndSetIfChanged(ref _LaptopName, value); }
		}
		public bool ValidLaptopNameEntry
		{
			get { return _ValidLaptopNameEntry; }
			set { this.RaiseAndSetIfChanged(ref _ValidLaptopNameEntry, value); }
		}
		public string LaptopEmail
		{
			get { return _LaptopEmail; }
			set { this.RaiseAndSetIfChanged(ref _LaptopEmail, value); }
		}
		public string LaptopOrganizationName
		{
			get { return _LaptopOrganizationName; }
			set { this.RaiseAndSetIfChanged(ref _LaptopOrganizationName, value); }
		}
		public bool ValidLaptopOrganizationNameEntry
		{
			get { return _ValidLaptopOrganizationNameEntry; }
			set { this.RaiseAndSetIfChanged(ref _ValidLaptopOrganizationNameEntry, value); }
		}
		public string LaptopPhoneNumber
		{
			get { return _LaptopPhoneNumber; }
			set { this.RaiseAndSetIfChanged(ref _LaptopPhoneNumber, value); }
		}

		public string DeviceName
		{
			get { return this.deviceName; }
			set { this.RaiseAndSetIfChanged(ref this.deviceName, value); }
		}
		public string MeetingRoomName
		{
			get { return _MeetingRoomName; }
			set { this.RaiseAndSetIfChanged(ref _MeetingRoomName, value); }
		}
		public bool ValidMeetingRoomNameEntry
		{
			get { return _ValidMeetingRoomNameEntry; }
			set { this.RaiseAndSetIfChanged(ref _ValidMeetingRoomNameEntry, value); }
		}
		public string OrganizationName
		{
			get { return _OrganizationName; }
			set { this.RaiseAndSetIfChanged(ref _OrganizationName, value); }
		}

		public bool ValidOrganizationNameEntry
		{
			get { return _ValidOrganizationNameEntry; }
			set { this.RaiseAndSetIfChanged(ref _ValidOrganizationNameEntry, value); }
		}
		public string OrganizationEmail
		{
			get { return _OrganizationEmail; }
			set { this.RaiseAndSetIfChanged(ref _OrganizationEmail, value); }
		}
		/// <summary>
		/// The result never exceeds 25 characters. With both parts present, the part not named by
		/// priority is returned alone when it is 24 or more long (cut to 25 if needed). Otherwise
		/// the other part is cut to 24 minus its length and the two are joined as name1.name2. For
		/// example, with the default Name2, "Board Room" (10) and "Research Department West" (24)
		/// leave 14 characters, giving "Board Room.Research Depar".
		/// </summary>
		public string BuildDeviceName(string name1, string name2, ShortenFirst priority = ShortenFirst.Name2)
		{
			int name1Length = 0;
			if (name1 != null)
			{
				name1 = name1.Trim();
				name1Length = name1.Length;
			}
			int name2Length = 0;
			if (name2 != null)
			{
				name2 = name2.Trim();
				name2Length = name2.Length;
			}
			if (name1Length > 0 && name2Length > 0)
			{
				if (priority == ShortenFirst.Name1)
				{
					if (name2Length > 25)
					{
						name2 = name2.Substring(0, 25);
						return name2;
					}
					else if (name2Length < 24)
					{
						var trailing = 24 - name2Length;
						if (trailing < name1Length)
						{
							name1 = name1.Substring(0, trailing);
						}
						return $"{name1}.{name2}";
					}
					return name2;
				}
				else
				{
					if (name1Length > 25)
					{
						name1 = name1.Substring(0, 25);
						return name1;
					}
					else if (name1Length < 24)
					{
						var trailing = 24 - name1Length;
						if (trailing < name2Length)
						{
							name2 = name2.Substring(0, trailing);
						}
						return $"{name1}.{name2}";
					}
					return name1;
				}

			}
			else if (name1Length > 0)
			{
				if (name1Length > 25)
				{
					name1 = name1.Substring(0, 25);
				}
				return name1;
			}
			else if (name2Length > 0)
			{
				if (name2Length > 25)
				{
					name2 = name2.Substring(0, 25);
				}
				return name2;
			}

			// When both parts are null or blank, the machine name is used instead, also cut to 25.
			name1 = Environment.MachineName.Trim();
			if (name1.Length > 25)
				name1 = name1.Substring(0, 25);
			return name1;

		}

		/// <summary>
		/// The disposed flag makes the subscriptions release only once, while base.Dispose runs on
		/// every call.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					this.disposables.Dispose();
					this.disposables = null;
				}

				this.disposed = true;
			}
			base.Dispose(disposing);
		}

	}
}
