/*
 * Pairs a VideoInputMaxResolution value with the text shown for it; both properties raise change
 * notifications for binding.
 */
using System;
using System.Reactive.Disposables;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels;

public class MaxResolutionDisplay : ReactiveObject, IDisposable
{
    private bool _disposed = false;

    private VideoInputMaxResolution _resolution;
    private CompositeDisposable disposables = new();
    private string _displayString;

    public MaxResolutionDisplay(VideoInputMaxResolution resolution, string displayString)
    {
        Resolution = resolution;
        DisplayString = displayString;
    }

    public VideoInputMaxResolution Resolution
    {
        get => _resolution;
        set => this.RaiseAndSetIfChanged(ref _resolution, value);
    }

    public string DisplayString
    {
        get => _displayString;
        set => this.RaiseAndSetIfChanged(ref _displayString, value);
    }

    /// <summary>
    /// The guard makes repeated calls harmless. The finalizer path passes false and only marks the
    /// object disposed, leaving the CompositeDisposable untouched.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                disposables.Dispose();
            }

            _disposed = true;
        }
    }

    ~MaxResolutionDisplay() => Dispose(false);

    /// <summary>
    /// Suppresses finalization after explicit disposal, since nothing is left for the finalizer to
    /// do.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
