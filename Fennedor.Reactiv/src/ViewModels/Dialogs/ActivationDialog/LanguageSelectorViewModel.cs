/*
 * Language page of the wizard. It fills Languages from the supported languages of the
 * LanguageSettingsViewModel resolved from the locator, preselects the one matching the saved
 * PlayerSettings language, and writes later selections back to PlayerSettings.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using Splat;
using ReactiveUI;
using System.Linq;
using System;
using System.Reactive.Disposables;

namespace Fennedor.Reactiv.ViewModels.Dialogs.ActivationDialog
{
    public class LanguageSelectorViewModel : WizardViewModelBase
    {
        LanguageDataTwo _LanguageSelected;
        public LanguageDataTwo LanguageSelected { get => _LanguageSelected; set => this.RaiseAndSetIfChanged(ref _LanguageSelected, value); }

        private ObservableCollection<LanguageDataTwo> _Languages = new ObservableCollection<LanguageDataTwo>();

        public ObservableCollection<LanguageDataTwo> Languages { get => _Languages; set => this.RaiseAndSetIfChanged(ref _Languages, value); }

        public LanguageSelectorViewModel()
        {
            PlayerSettings settings = Locator.Current.GetService<PlayerSettings>();

            LanguageSettingsViewModel linkedLangSettings = Locator.Current.GetService<LanguageSettingsViewModel>();
            foreach (LanguageDataTwo lang in linkedLangSettings.SupportedLanguages)
            {
                Languages.Add(lang);
            }

            // FirstOrDefault leaves LanguageSelected null when the saved language is not in the
            // supported list.
            LanguageSelected = Languages.FirstOrDefault(lang => lang.Language == settings.Language);

            // Skip(1) drops the value WhenAnyValue emits when subscribing, so only later
            // selections are written to settings.
            this.WhenAnyValue(x => x.LanguageSelected).Skip(1).Subscribe(x =>
            {
                settings.Language = x.Language;
            }).DisposeWith(disposables);

            // Always complete, so the wizard can move on with the current selection.
            SectionComplete = true;
        }
    }
}
