/*
 * Loads the device settings for the current firmware name and version through the
 * IDeviceDataService resolved from Splat's locator, and picks the profile that
 * SaveProfileViewModel later reads. It makes sure a "Default" profile exists at the front of the
 * list, then chooses the profile named by the wizard options if one matches, falling back to
 * Default. When the service fails or returns no data, it clears DeviceInfo's settings and profile
 * and records a warning. The Loading flag disables Next while this runs. Back is disabled and Exit
 * is enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using FWInstaller.Helpers;
using FWInstaller.Services;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using Fennedor.Helpers;
using WPFLocalizeExtension.Engine;
using ShadowSense.Helpers;
using ShadowSense.Models;
using ShadowSense.Services;

namespace FWInstaller.ViewModels
{
	public class SelectProfileViewModel : WizardPageViewModel
	{
		#region Fields
		private bool disposed;
		private ObservableAsPropertyHelper<bool> canPressNext;
		private bool _loading;
		private CompositeDisposable disposables = new CompositeDisposable();
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="SelectProfileViewModel"/> class.
		/// 	Used for design (not production use).
		/// </summary>
		[Obsolete("Use only for designer support")]
		public SelectProfileViewModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SelectProfileViewModel"/> class.
		/// </summary>
		public SelectProfileViewModel(WizardViewModel wvm) : base(wvm, PackIconKind.IdCard, "TabName_SelectProfileSettings")
		{
			// Can press Next when not Loading
			this.WhenAnyValue(x => x.Loading, l => !l).ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.CanPressNext, out this.canPressNext).DisposeWith(this.disposables);

			// Load Device Settings
			this.WhenActivated((d) =>
			{
				// With no wizard, as in the designer constructor, or no options, the name is null
				// and the Default profile is chosen.
				ProcessLoadDeviceSettings(wvm?.Options?.DefaultProfile).Forget();
				// Dispose
				Disposable.Create(() => { }).DisposeWith(d);
			});
		}
		#endregion

		#region Properties
		public bool Loading
		{
			get => _loading;
			private set => this.RaiseAndSetIfChanged(ref _loading, value);
		}

		public override bool CanPressExit => true;

		public override bool CanPressBack => false;

		public override bool CanPressNext => this.canPressNext.Value;
		#endregion

		#region Process Load Device Settings
		/// <summary>
		/// The whole body, including the awaited service call, is handed to UIThreadHelper, so
		/// property changes are raised from that context.
		/// </summary>
		private Task ProcessLoadDeviceSettings(string selectedProfileName)
		{
			return UIThreadHelper.RunAsync(async () =>
			{
				Loading = true;

				var dataService = Locator.Current.GetService<IDeviceDataService>();
				var dsr = await dataService.GetDeviceSettingsAsync(DeviceInfo.FirmwareName, DeviceInfo.FirmwareVersion);
				if (dsr.Successful)
				{
					var settings = dsr.Data;
					if (settings != null)
					{
						// A null list is replaced so that the lookup and the insert below can run.
						if (settings.Profiles == null)
							settings.Profiles = new List<DeviceProfile>();

						// The match ignores case under the current culture: with profiles "Fast"
						// and "default", "default" is found and nothing is inserted.
						var profile = settings.Profiles.FirstOrDefault(p => string.Equals(p.Name, "Default", StringComparison.CurrentCultureIgnoreCase));
						if (profile == null)
						{
							profile = new DeviceProfile() { Name = "Default" };
							// Inserted at index 0 so the created Default comes first in the list.
							settings.Profiles.Insert(0, profile);
						}

						// With "Quiet" requested and no profile of that name, the profile stays
						// Default.
						if (selectedProfileName != null)
						{
							var pr = settings.Profiles.FirstOrDefault(p => string.Equals(p.Name, selectedProfileName, StringComparison.CurrentCultureIgnoreCase));
							if (pr != null)
								profile = pr;
						}

						DeviceInfo.DeviceSettings = settings;
						DeviceInfo.DeviceProfile = profile;
					}
					else
					{
						// A successful call with no data is treated the same as a failed call.
						DeviceInfo.DeviceSettings = null;
						DeviceInfo.DeviceProfile = null;
						DeviceInfo.SetProfileResults(ResultType.Warning, LocalLocalizationHelper.GetText("DefaultDeviceSettingsNotFound"));
					}
				}
				else
				{
					DeviceInfo.DeviceSettings = null;
					DeviceInfo.DeviceProfile = null;
					DeviceInfo.SetProfileResults(ResultType.Warning, LocalLocalizationHelper.GetText("DefaultDeviceSettingsNotFound"));
				}

				Loading = false;
			});
		}
		#endregion

		#region IDisposable Support
		/// <summary>
		/// The disposed flag makes repeated calls skip disposing the collection that holds the
		/// CanPressNext subscription.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
					this.disposables.Dispose();

				disposed = true;
			}

			// Call base class implementation.
			base.Dispose(disposing);
		}
		#endregion
	}
}
