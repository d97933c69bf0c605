/*
 * Runs the wizard step that applies the selected device profile: each time the page is activated
 * it builds the profile settings from the loaded device settings and the chosen profile, applies
 * them to the current device through ApplySettingsViewModel, and records a success or error result
 * together with the apply activity. The Configuring flag is raised before the apply and cleared
 * after it, and CanPressNext is bound to its inverse, so Next stays disabled until the run
 * finishes. Back and Exit are disabled on this page.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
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
	public class SaveProfileViewModel : WizardPageViewModel
	{
		#region Fields
		private bool disposed;
		private bool _configuring;
		private ObservableAsPropertyHelper<bool> canPressNext;
		private CompositeDisposable disposables = new CompositeDisposable();
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="SaveProfileViewModel"/> class.
		/// 	Used for design (not production use).
		/// </summary>
		[Obsolete("Use only for designer support")]
		public SaveProfileViewModel() : this(null, ApplySettingsRescanMode.External)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SaveProfileViewModel"/> class.
		/// </summary>
		public SaveProfileViewModel(WizardViewModel wvm, ApplySettingsRescanMode rescanMode) : base(wvm, PackIconKind.ListStatus, "TabName_UpdateProfileSettings")
		{
			// Created before the activation handler is registered, because
			// ProcessSaveConfiguration reads ApplySettings and its Activity.
			ApplySettings = new ApplySettingsViewModel(rescanMode);

			// Can press Next when not Configuring
			this.WhenAnyValue(x => x.Configuring, (u) => !u).ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.CanPressNext, out this.canPressNext).DisposeWith(this.disposables);

			// Save Profile Device Configuration
			this.WhenActivated((d) =>
			{
				// The task is not awaited, so activation returns at once; every activation starts
				// a new save run.
				ProcessSaveConfiguration().Forget();
				// Dispose
				Disposable.Create(() => { }).DisposeWith(d);
			});
		}
		#endregion

		#region Properties
		public ApplySettingsViewModel ApplySettings { get; private set; }

		public bool Configuring
		{
			get => _configuring;
			private set => this.RaiseAndSetIfChanged(ref _configuring, value);
		}

		public override bool CanPressBack => false;
		public override bool CanPressNext => this.canPressNext.Value;
		public override bool CanPressExit => false;
		#endregion

		#region Process Save Configuration
		/// <summary>
		/// The steps must run in order: settings are built on the UI thread, applied, then the
		/// result is stored on the UI thread.
		/// </summary>
		private async Task ProcessSaveConfiguration()
		{
			await UIThreadHelper.RunAsync(() =>
			{
				// Raised first so Next is disabled for the whole apply, including the settings
				// lookup.
				Configuring = true;
				// Get the DeviceProfileSettings
				DeviceInfo.ProfileSettings = DeviceInfo.DeviceSettings.GetProfileSettings(DeviceInfo.DeviceProfile);
			});

			// Uses the ProfileSettings assigned in the preceding UI-thread step.
			var success = await ApplySettings.ApplySettingsAsync(DeviceInfo.CurrentDevice, DeviceInfo.ProfileSettings);

			await UIThreadHelper.RunAsync(() =>
			{
				if (success)
					DeviceInfo.SetProfileResults(ResultType.Success, ApplySettings.Activity);
				else
					DeviceInfo.SetProfileResults(ResultType.Error, ApplySettings.Activity);
				Configuring = false;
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
