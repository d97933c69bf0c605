using System;
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;
using Splat;
using Fennedor.Reactiv.Events;

namespace Fennedor.Reactiv.ViewModels.Speech
{
    /// <summary>
    /// The layout popup of a running speech (shown through CustomPopupLayerService). It shows and
    /// stores the speech layout in PlayerSettings.RecentSpeechAlignment.
    /// </summary>
    public class SpeechLayoutPopupViewModel : ReactiveObject, IDisposable
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public SpeechLayoutPopupViewModel()
        {
            var settings = Locator.Current.GetService<PlayerSettings>();

            settings?.WhenAnyValue(x => x.RecentSpeechAlignment)
                .Subscribe(x => CurrentAlignmentSelection = x)
                .DisposeWith(disposables);

            // The parameter is a SpeechAlignType member name, as on the PITCH lobby buttons.
            SpeechAlignCommand = ReactiveCommand.Create<string>(alignmentParameter =>
            {
                var selected = (SpeechAlignType)Enum.Parse(typeof(SpeechAlignType), alignmentParameter);
                if (settings != null)
                {
                    settings.RecentSpeechAlignment = selected;
                }
            }).DisposeWith(disposables);
        }

        public ReactiveCommand<string, Unit> SpeechAlignCommand { get; }

        private SpeechAlignType _CurrentAlignmentSelection;

        public SpeechAlignType CurrentAlignmentSelection
        {
            get => _CurrentAlignmentSelection;
            set => this.RaiseAndSetIfChanged(ref _CurrentAlignmentSelection, value);
        }

        public void Dispose()
        {
            disposables.Dispose();
        }
    }
}
