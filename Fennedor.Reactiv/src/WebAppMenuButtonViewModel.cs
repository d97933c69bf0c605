/*
 * View model for one web-app button. It holds the link and thumbnail shown for the button and,
 * when its command runs, publishes the link on OpenWebURL for a subscriber to open.
 */
using ReactiveUI;
using System;
using System.Reactive;
using System.Windows;
using Splat;
using System.Reactive.Subjects;

namespace Fennedor.Reactiv
{
    public class WebAppMenuButtonViewModel : ReactiveObject
    {
        private string webLink;
        private bool selectedForEdit;
        private string _ThumbnailImage;
        private bool isWebLinkValid = true;

        private readonly Subject<string> openWebUrl = new Subject<string>();
        private static readonly string defaultImageString = "pack://application:,,,/Fennedor.Reactiv.Resources;component/Images/Huddle/Weblink-icon.png";

        public WebAppMenuButtonViewModel(string thumb, string webLink = null, bool selected = false)
        {
            SelectedForEdit = selected;
            var player = Locator.Current.GetService<PlayerSettings>();
            // A null or whitespace link falls back to the player's DefaultHomePage, and a missing
            // thumbnail falls back to the bundled weblink icon, so neither starts blank.
            WebLink = string.IsNullOrWhiteSpace(webLink) ? player.DefaultHomePage : webLink;
            // The command pushes WebLink on the UI dispatcher and reads it at run time, so edits
            // made after construction are the link that gets published.
            WebAppSelected = ReactiveCommand.CreateFromTask(async _ => await Application.Current.Dispatcher.InvokeAsync(() => openWebUrl.OnNext(WebLink)));
            ThumbnailImage = string.IsNullOrWhiteSpace(thumb) ? defaultImageString : thumb;
        }

        public ReactiveCommand<Unit, Unit> WebAppSelected { get; private set; }

        public IObservable<string> OpenWebURL
        {
            get { return this.openWebUrl; }
        }

        /// <summary>
        /// Each setter raises a property change only when the new value differs from the stored
        /// one.
        /// </summary>
        public bool SelectedForEdit
        {
            get { return this.selectedForEdit; }
            set { this.RaiseAndSetIfChanged(ref this.selectedForEdit, value); }
        }

        public string ThumbnailImage
        {
            get { return _ThumbnailImage ; }
            set { this.RaiseAndSetIfChanged(ref _ThumbnailImage, value); }
        }

        public string WebLink
        {
            get { return this.webLink; }
            set{ this.RaiseAndSetIfChanged(ref this.webLink, value); }
        }

        public bool IsWebLinkValid
        {
            get { return this.isWebLinkValid; }
            set { this.RaiseAndSetIfChanged(ref this.isWebLinkValid, value); }
        }
    }
}
