/*
 * Builds the list of languages offered on the settings page and applies the selected one to the
 * application's localization. Each LanguageDataTwo pairs a language tag with a flag image, a
 * parent culture and a display title. The view model applies PlayerSettings.Language once at
 * construction and again whenever that setting changes, always scheduling the culture switch on
 * the main thread.
 */
namespace Fennedor.Reactiv.ViewModels
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Linq;
	using System.Reactive.Disposables;
	using System.Reactive.Linq;

	using ReactiveUI;
	using Splat;

	using Fennedor.Helpers;
	using Fennedor.Services;

	/// <summary>
	/// One selectable language: the tag matched against PlayerSettings.Language, the flag image
	/// path, the culture applied on selection and the title shown to the user.
	/// </summary>
	public class LanguageDataTwo
	{
		public LanguageDataTwo(string lang, string flagImagePath)
		{
			this.Language = lang;
			this.FlagImage = flagImagePath;

			// CreateSpecificCulture maps a neutral tag to a specific culture, such as "de" to
			// "de-DE". Taking Parent goes back to the neutral "de", so the stored culture is
			// language-level.
			this.Culture = CultureInfo.CreateSpecificCulture(lang).Parent;

			var nativeName = this.Culture.NativeName;

			// The two Chinese tags get fixed titles. All others use the culture's native name with
			// its first character upper-cased, so "español" shows as "Español".
			if (lang == "zh-Hans")
				this.Title = "中文(简体)";
			else
			if (lang == "zh-CHT")
				this.Title = "中文(繁體)";
			else
				this.Title = (char.ToUpper(nativeName[0]) + nativeName.Substring(1)); // Ensure first leter is capitalized
		}

		public string Language { get; private set; }
		public CultureInfo Culture { get; private set; }
		public string Title { get; private set; }
		public string FlagImage { get; private set; }
	}

	[SuppressMessage("Performance", "CA1801:Review unused parameters", Justification = "<Pending>")]
	public class LanguageSettingsViewModel : SettingsSelectionBase, IDisposable
	{
		private bool disposed;
		private CompositeDisposable disposables = new CompositeDisposable();

		private bool canExecute;
		private List<LanguageDataTwo> supportedFlags;

		[Obsolete("Only use for design mode support")]
		public LanguageSettingsViewModel()
			: this(new PlayerSettings(), null, null)
		{
		}

		public LanguageSettingsViewModel(PlayerSettings playerSettings, IWindowManager windowManager, IWindowsDialogs windowsDialogs)
			: base(playerSettings, "Language", "Translate", false)
		{
			this.SupportedLanguages = new List<LanguageDataTwo>
			{
				new LanguageDataTwo("en", "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/enFlag.png"),
				new LanguageDataTwo("de", "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/deFlag.png"),
				new LanguageDataTwo("pl", "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/plFlag.png"),
				new LanguageDataTwo("es", "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/esFlag.png"),
				new LanguageDataTwo("ja", "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/jaFlag.png"),
				new LanguageDataTwo("zh-Hans", "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/zh-HansFlag.png"),
				new LanguageDataTwo("zh-CHT", "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/zh-HansFlag.png"),
				new LanguageDataTwo("id", "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/placeholder.png"),
			};

			var dialogs = Locator.Current.GetService<IStandardMessageBoxService>();

			// Enabled only when no presentation path is active at construction, and it is not
			// re-evaluated here afterwards.
			this.CanExecute = string.IsNullOrEmpty(AppInfo.Instance.ActivePresentationPath);

			this.UpdateCurrentLanguage(this.PlayerSettings.Language);

			// WhenAnyValue emits the current value on subscribe, and Skip(1) drops it because the
			// call just above already applied that language.
			var disposable = this.PlayerSettings.WhenAnyValue(x => x.Language).Skip(1).ObserveOn(RxApp.MainThreadScheduler).Subscribe(lang =>
			{
				this.UpdateCurrentLanguage(lang);
			}).DisposeWith(this.disposables);

			// Each activation resolves the user interface settings view model from the locator and
			// sets its scroll bar to Auto.
			this.WhenActivated((CompositeDisposable waDisposable) =>
			{
				var scrollHost = Locator.Current.GetService<UserInterfaceSettingsViewModel>();
				scrollHost.ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
				return;

			});
		}
		public List<LanguageDataTwo> SupportedLanguages
		{
			get { return supportedFlags; }
			private set { this.RaiseAndSetIfChanged(ref supportedFlags, value); }
		}

		public bool CanExecute
		{
			get { return canExecute; }
			set { this.RaiseAndSetIfChanged(ref canExecute, value); }
		}

		/// <summary>
		/// Blank input falls back to "en". A tag not in SupportedLanguages yields a null culture,
		/// which is still passed to SetCurrentCulture. The switch is queued on the main thread
		/// scheduler rather than run inline.
		/// </summary>
		private void UpdateCurrentLanguage(string lang)
		{
			if (string.IsNullOrWhiteSpace(lang))
			{
				lang = "en";
			}

			var culture = this.SupportedLanguages.Where(x => x.Language == lang).Select(x => x.Culture).FirstOrDefault();

			RxApp.MainThreadScheduler.Schedule(culture, (sched, cult) =>
			{
				LocalizationProviderHelper.Instance.SetCurrentCulture(cult);

				return Disposable.Empty;
			});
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
