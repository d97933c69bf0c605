using System;
using System.Globalization;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using WPFLocalizeExtension.Engine;

namespace Fennedor.Helpers
{
    /// <summary>
    /// The application's current UI culture and its translated strings. SetCurrentCulture switches
    /// the localization engine and the current thread to the culture and tells every subscriber of
    /// CurrentCultureObservable, which replays the current culture to new subscribers.
    /// </summary>
    public class LocalizationProviderHelper
    {
        private readonly BehaviorSubject<CultureInfo> currentCulture;

        private LocalizationProviderHelper()
        {
            currentCulture = new BehaviorSubject<CultureInfo>(LocalizeDictionary.Instance.Culture);
        }

        public static LocalizationProviderHelper Instance { get; } = new LocalizationProviderHelper();

        public CultureInfo CurrentCulture => currentCulture.Value;

        public IObservable<CultureInfo> CurrentCultureObservable => currentCulture.AsObservable();

        public void SetCurrentCulture(CultureInfo culture)
        {
            if (culture == null) throw new ArgumentNullException(nameof(culture));
            LocalizeDictionary.Instance.Culture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            currentCulture.OnNext(culture);
        }

        /// <summary>
        /// Looks a key up in the Translations resource, e.g. "Save".
        /// </summary>
        public static T GetLocalizedValue<T>(string key) => LocalizationProvider.GetLocalizedValue<T>(key);
    }
}
