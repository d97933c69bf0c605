/*
 * Wizard page for choosing the UI language from LanguageSettingsViewModel.SupportedLanguages. Each
 * change of SelectedLanguage sets the current culture and writes the language into PlayerSettings.
 * The constructor preselects the entry that matches the saved language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using ReactiveUI;
using Fennedor.Helpers;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Services;
using Fennedor.Reactiv.Services.Licensing;
using Splat;

namespace Fennedor.Reactiv.ViewModels
{
    public class StartWizard_SelectLanguagePageViewModel : WizardViewModelBase
    {
        LanguageSettingsViewModel languageSettings;

        private List<LanguageDataTwo> languageList = new List<LanguageDataTwo>();
        public List<LanguageDataTwo> LanguageList
        {
            get => languageList;
            set => this.RaiseAndSetIfChanged(ref languageList, value);
        }

        private LanguageDataTwo selectedLanguage = new LanguageDataTwo("en", "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/enFlag.png");
        public LanguageDataTwo SelectedLanguage
        {
            get => selectedLanguage;
            set => this.RaiseAndSetIfChanged(ref selectedLanguage, value);
        }

        public StartWizard_SelectLanguagePageViewModel()
        {
            var playerSettings = Locator.Current.GetService<PlayerSettings>();

            this.languageSettings = Locator.Current.GetService<LanguageSettingsViewModel>();
            // This is read before subscribing because WhenAnyValue emits the current
            // SelectedLanguage at once. That first emission writes the default en entry's language
            // into playerSettings.Language and would otherwise hide the saved value.
            var savedLanguage = playerSettings.Language;

            this.WhenAnyValue(x => x.SelectedLanguage).Subscribe(language =>
            {
                // Culture goes to the localization provider, while Language is the value stored in
                // PlayerSettings.
                LocalizationProviderHelper.Instance.SetCurrentCulture(language.Culture);

                //Save other language settings
                playerSettings.Language = language.Language;
            }).DisposeWith(disposables);

            this.LanguageList = languageSettings.SupportedLanguages;
            // Takes the first supported entry whose Language equals the saved language. When none
            // matches (the default "en-US" is not listed), it takes the entry for the "en" that
            // the first emission stored.
            LanguageDataTwo preSelectedLanguage = this.LanguageList.Where(x => x.Language == savedLanguage).FirstOrDefault()
                ?? this.LanguageList.Where(x => x.Language == playerSettings.Language).FirstOrDefault();
            // Setting the property runs the subscription again when the preselected entry differs
            // from the current one, which applies its culture and stores its language.
            this.SelectedLanguage = preSelectedLanguage;
        }
    }
}
