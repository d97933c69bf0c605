/*
 * Shows a still preview frame of a webcam thumbnail video, backed by WebcamThumbnailViewModel.
 * When the media opens, FreezeThumbnailFrameAsync plays briefly, seeks to a preview position and
 * pauses. When the bound source changes, playback restarts from the beginning, or just stops if
 * the source was cleared. ViewModel is mirrored into DataContext, media failures are logged, and
 * subscriptions are released through the Dispose(bool) pattern.
 */
using Splat;
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls.Views
{
    /// <summary>
    /// Interaction logic for WebcamThumbnailView.xaml
    /// </summary>
    public partial class WebcamThumbnailView : UserControl, IViewFor<WebcamThumbnailViewModel>, IDisposable
    {
        #region Fields
        private bool _disposed;
        private CompositeDisposable _disposables = new CompositeDisposable();
        #endregion

        #region Constructor
        public WebcamThumbnailView()
        {
            InitializeComponent();

            this.WhenAnyValue(x => x.ViewModel)
                .BindTo(this, x => x.DataContext)
                .DisposeWith(_disposables);

            this.WhenActivated(d =>
            {
                Disposable.Create(() => { }).DisposeWith(d);
            }).DisposeWith(_disposables);
        }
        #endregion

        #region Properties
        public static readonly DependencyProperty ViewModelProperty =
             DependencyProperty.Register("ViewModel", typeof(WebcamThumbnailViewModel), typeof(WebcamThumbnailView));

        public WebcamThumbnailViewModel ViewModel
        {
            get => (WebcamThumbnailViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (WebcamThumbnailViewModel)value;
        }
        #endregion

        /// <summary>
        /// async void because this is an event handler. FreezeThumbnailFrameAsync catches its own
        /// exceptions, so none escape from here.
        /// </summary>
        private async void ThumbnailVideo_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement media)
            {
                await FreezeThumbnailFrameAsync(media);
            }
        }

        private void ThumbnailVideo_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            if (sender is MediaElement media)
            {
                // A cleared source only stops the player; there is nothing to restart.
                if (media.Source == null)
                {
                    media.Stop();
                    return;
                }

                // Calling Stop before Play resets the position, so a new source plays from its
                // start.
                media.Stop();
                media.Play();
            }
        }

        private void ThumbnailVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // The null-conditional accesses let the log call run even when the args or the
            // exception are missing.
            LogHost.Default.Error(e?.ErrorException, $"Failed to load webcam thumbnail video: {e?.ErrorException?.Message}", nameof(ThumbnailVideo_MediaFailed));
        }

        private static async Task FreezeThumbnailFrameAsync(MediaElement media)
        {
            try
            {
                if (media == null || media.Source == null)
                {
                    return;
                }

                // Give the media stack a moment to materialize the actual first frame before pausing.
                var previewFrame = TimeSpan.FromMilliseconds(250);
                media.Play();
                await Task.Delay(150);

                // The target is 250 ms unless the known duration is positive and shorter than
                // that. For example, a 200 ms clip gives 200 < 250, so it freezes at 0. If the
                // duration has no TimeSpan yet, 250 ms is kept.
                if (media.NaturalDuration.HasTimeSpan &&
                    media.NaturalDuration.TimeSpan > TimeSpan.Zero &&
                    media.NaturalDuration.TimeSpan < previewFrame)
                {
                    previewFrame = TimeSpan.Zero;
                }

                media.Position = previewFrame;
                // About 200 ms pass in total between Play and Pause: 150 ms before the seek and 50
                // ms after it.
                await Task.Delay(50);
                media.Pause();
            }
            catch (Exception ex)
            {
                // Any failure while playing, seeking or pausing is logged rather than rethrown,
                // because the caller is an async void handler.
                LogHost.Default.Error(ex, "Failed to freeze webcam thumbnail preview frame.", nameof(FreezeThumbnailFrameAsync));
            }
        }

        #region Dispose
        /// <summary>
        /// Does its work only once. Disposing true releases the subscriptions and clears the field,
        /// while the finalizer path only sets _disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _disposables.Dispose();
                    _disposables = null;
                }

                _disposed = true;
            }
        }

        ~WebcamThumbnailView()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // After an explicit Dispose the finalizer has nothing left to do, so finalization is
            // suppressed.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
