/*
 * Wraps a connected screen-mirror sender as a canvas item: it copies the thumbnail's id, name,
 * icon, mute and picture size when built, then follows the thumbnail through Rx subscriptions that
 * all live in one CompositeDisposable. Updates from the thumbnail are moved to the main thread
 * before they touch bound properties. Every later change of IsMuted, whether it comes from the
 * thumbnail or from the item itself, becomes a volume message on the message bus. The private
 * constructor builds a placeholder with no thumbnail and no subscriptions, marked as missing its
 * source.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Xml.Serialization;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using Splat;
using Fennedor.Controls;
using Fennedor.Reactiv.Events;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// A mirrored sender on the canvas. It follows the sender's thumbnail (id, name, picture size
    /// and turn, mute); a placeholder stands for a sender saved in a layout that is not connected.
    /// </summary>
    public class ScreenMirrorConnectionViewModel : MediaItemViewModel
    {
        private bool disposed;
        /// <summary>
        /// Holds every subscription of the wrapping constructor; once Dispose ends them, the item
        /// neither follows the thumbnail nor sends volume messages.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private ReactivIconKind iconKind;
        private ScreenMirrorConnectionType connectionType;
        private string connectionId;
        private string connectionName;
        private bool isMuted;
        /// <summary>
        /// Matches the unmuted state; a placeholder never updates it, as it has no IsMuted
        /// subscription.
        /// </summary>
        private PackIconKind volumeIcon = PackIconKind.VolumeHigh;
        private int pixelWidth;
        private int pixelHeight;
        private double phoneRotation;
        /// <summary>
        /// Touchback starts on for every item, placeholder or not.
        /// </summary>
        private bool isMiracastTouchbackEnabled = true;

        public ScreenMirrorConnectionViewModel(ScreenMirrorThumbnailViewModel thumbnail)
        {
            // A null thumbnail throws before any property is set; only the placeholder path has
            // none.
            Thumbnail = thumbnail ?? throw new ArgumentNullException(nameof(thumbnail));
            ConnectionType = thumbnail.ConnectionType;
            ConnectionId = thumbnail.ConnectionId;
            ConnectionName = thumbnail.ConnectionName;
            IconKind = thumbnail.IconKind;
            IsMuted = thumbnail.IsMuted;
            PixelHeight = thumbnail.PixelHeight;
            PixelWidth = thumbnail.PixelWidth;
            Name = thumbnail.ConnectionName;
            AbsolutePath = thumbnail.ConnectionId;

            // Skip(1) drops the value WhenAnyValue emits at once, which the lines above already
            // copied; later renames update both ConnectionName and Name.
            thumbnail.WhenAnyValue(x => x.ConnectionName).Skip(1)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(n => { ConnectionName = n; Name = n; })
                .DisposeWith(disposables);

            // Not skipped: the first value equals what IsMuted already holds, so
            // RaiseAndSetIfChanged ignores it and only real changes pass on.
            thumbnail.WhenAnyValue(x => x.IsMuted)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(m => IsMuted = m)
                .DisposeWith(disposables);

            // Picture size and turn arrive only with these events; PhoneRotation stays 0 until the
            // first one.
            thumbnail.InitializeVideo
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(e =>
                {
                    PixelWidth = e.PixelWidth;
                    PixelHeight = e.PixelHeight;
                    PhoneRotation = e.PhoneRotation;
                })
                .DisposeWith(disposables);

            // Runs at once with the current IsMuted, so the icon is right from the start: muted
            // gives VolumeOff, otherwise VolumeHigh.
            this.WhenAnyValue(x => x.IsMuted)
                .Subscribe(m => VolumeIcon = m ? PackIconKind.VolumeOff : PackIconKind.VolumeHigh)
                .DisposeWith(disposables);

            // A change of mute sends the sender's volume to the service: 0 when muted, 1 otherwise.
            this.WhenAnyValue(x => x.IsMuted).Skip(1)
                .Subscribe(m => MessageBus.Current.SendMessage(new ScreenMirrorVolumeEvent(ConnectionId, ConnectionType, m ? 0 : 1)))
                .DisposeWith(disposables);
        }

        private ScreenMirrorConnectionViewModel(string connectionId, string connectionName, ScreenMirrorConnectionType type)
        {
            ConnectionId = connectionId;
            ConnectionName = connectionName;
            ConnectionType = type;
            Name = connectionName;
            AbsolutePath = connectionId;
            // Senders of a type not listed here get the conferencingOn icon.
            IconKind = type switch
            {
                ScreenMirrorConnectionType.AirPlay => ReactivIconKind.ApplePrimary,
                ScreenMirrorConnectionType.Chromecast => ReactivIconKind.GooglePrimary,
                ScreenMirrorConnectionType.Miracast => ReactivIconKind.MiracastPrimary,
                _ => ReactivIconKind.conferencingOn,
            };
            // A placeholder always counts as missing its source, since it has no thumbnail to
            // follow.
            SourceFileMissing = true;
        }

        /// <summary>
        /// Stands for a sender a layout names but that is not connected now.
        /// </summary>
        public static ScreenMirrorConnectionViewModel CreateDisconnectedPlaceholder(string connectionId, string connectionName, ScreenMirrorConnectionType type)
            => new ScreenMirrorConnectionViewModel(connectionId, connectionName, type);

        [XmlIgnore]
        public ScreenMirrorThumbnailViewModel Thumbnail { get; }

        [XmlIgnore]
        public LibraryViewModel Library { get; set; }

        public ReactivIconKind IconKind { get => iconKind; set => this.RaiseAndSetIfChanged(ref iconKind, value); }

        public ScreenMirrorConnectionType ConnectionType { get => connectionType; set => this.RaiseAndSetIfChanged(ref connectionType, value); }

        public string ConnectionId { get => connectionId; set => this.RaiseAndSetIfChanged(ref connectionId, value); }

        public string ConnectionName { get => connectionName; set => this.RaiseAndSetIfChanged(ref connectionName, value); }

        public bool IsMuted { get => isMuted; set => this.RaiseAndSetIfChanged(ref isMuted, value); }

        public PackIconKind VolumeIcon { get => volumeIcon; set => this.RaiseAndSetIfChanged(ref volumeIcon, value); }

        public int PixelWidth { get => pixelWidth; set => this.RaiseAndSetIfChanged(ref pixelWidth, value); }

        public int PixelHeight { get => pixelHeight; set => this.RaiseAndSetIfChanged(ref pixelHeight, value); }

        public double PhoneRotation { get => phoneRotation; set => this.RaiseAndSetIfChanged(ref phoneRotation, value); }

        public bool IsMiracast => ConnectionType == ScreenMirrorConnectionType.Miracast;

        /// <summary>
        /// Whether touch, pen and keys on the item go back to a Miracast sender.
        /// </summary>
        public bool IsMiracastTouchbackEnabled { get => isMiracastTouchbackEnabled; set => this.RaiseAndSetIfChanged(ref isMiracastTouchbackEnabled, value); }

        [XmlIgnore]
        public override bool IsSerializable => false;

        /// <summary>
        /// Missing exactly when there is no thumbnail, that is, for a placeholder.
        /// </summary>
        public override void UpdateMissingFileFlag()
        {
            SourceFileMissing = Thumbnail == null;
        }

        /// <summary>
        /// The disposed flag keeps the subscriptions from being disposed twice; base.Dispose still
        /// runs on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                    Library = null;
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
