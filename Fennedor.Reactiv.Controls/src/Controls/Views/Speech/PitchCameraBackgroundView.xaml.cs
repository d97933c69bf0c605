/*
 * Plays a thumbnail video in a loop: when the media opens or reaches its end, it rewinds to zero
 * and plays again. A binding update restarts playback, or stops it when the source is cleared, and
 * a load failure is only logged. Dispose releases the disposable field at most once and then sets
 * it to null.
 */
using Splat;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Controls.Views.Speech;

/// <summary>
/// Interaction logic for PitchCameraBackgroundView.xaml
/// </summary>
public partial class PitchCameraBackgroundView : UserControl, IDisposable
{
    bool disposed;
    ~PitchCameraBackgroundView() => Dispose(false);
    private CompositeDisposable? disposables = new();

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                disposables?.Dispose();
                disposables = null;
            }
            disposed = true;
        }
    }
    public PitchCameraBackgroundView()
    {
        this.InitializeComponent();
    }

    private void SnapshotVideoElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement media)
            {
                media.Position = TimeSpan.Zero;
                media.Play();
            }
        }

        /// <summary>
        /// Together with MediaOpened this forms the loop; without the rewind and Play here,
        /// playback would stop after one pass.
        /// </summary>
        private void SnapshotVideoElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement media)
            {
                media.Position = TimeSpan.Zero;
                media.Play();
            }
        }

    /// <summary>
    /// Runs when a binding pushes a new value into the element, so a changed Source starts from the
    /// beginning, while a null Source stops playback instead of calling Play.
    /// </summary>
    private void SnapshotVideoElement_TargetUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
    {
        if (sender is MediaElement media)
        {
            if (media.Source == null)
                media.Stop();
            else
            {
                media.Position = TimeSpan.Zero;
                media.Play();
            }
        }
    }

    private void SnapshotVideoElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // Only logs through Splat's default logger; the element is left as it is, with no
            // retry or fallback.
            LogHost.Default.Error(e?.ErrorException, $"Failed to load BG camera thumbnail video: {e?.ErrorException?.Message}", nameof(SnapshotVideoElement_MediaFailed));
        }
    }
