/*
 * Settings entry for switching to full screen. It only exposes CanExecute and releases its
 * CompositeDisposable once on disposal.
 */
namespace Fennedor.Reactiv.ViewModels
{
	using System;
	using System.Reactive.Disposables;

	using ReactiveUI;
	using Splat;

	using Fennedor.Services;

	public class ToggleFullScreenSettingsViewModel : SettingsSelectionBase, IDisposable
	{
		private bool disposed;
		private CompositeDisposable disposables = new CompositeDisposable();

		private bool canExecute;

		public ToggleFullScreenSettingsViewModel(PlayerSettings playerSettings, IWindowManager windowManager, IWindowsDialogs windowsDialogs)
			: base(playerSettings, "ToggleFullscreenMode", "UserInterfaceSettings_toFullscreen", true)
		{
			var dialogs = Locator.Current.GetService<IStandardMessageBoxService>();

			// True only when no presentation path is active, checked once here, so later changes
			// to ActivePresentationPath are not reflected.
			this.CanExecute = string.IsNullOrEmpty(AppInfo.Instance.ActivePresentationPath);
		}

		public bool CanExecute
		{
			get { return canExecute; }
			set { this.RaiseAndSetIfChanged(ref canExecute, value); }
		}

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
