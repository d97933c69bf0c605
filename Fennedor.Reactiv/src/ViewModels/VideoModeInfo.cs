using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using Fennedor.Reactiv.Services;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Which camera modes the mode picker lists. Unless all modes are asked for, a mode is listed
    /// once per size and frame rate (the camera often offers the same one in several pixel
    /// formats).
    /// </summary>
    public class VideoModePreFilter : ReactiveObject
    {
        private bool showAll;

        public bool ShowAll { get => showAll; set => this.RaiseAndSetIfChanged(ref showAll, value); }

        public void UpdateSettings(VideoDeviceFormatSettings settings)
        {
            ShowAll = settings?.ShowAllCamModes ?? false;
        }

        public IEnumerable<VideoRenderCameraMode> Apply(IEnumerable<VideoRenderCameraMode> modes)
        {
            if (ShowAll)
                return modes;
            return modes.GroupBy(m => (m.Width, m.Height, Math.Round(m.FrameRate))).Select(g => g.First());
        }
    }

    /// <summary>
    /// The modes of the chosen camera for the mode picker: the frame rates on offer, the modes of
    /// the selected frame rate, the selected mode and the last one picked (PreviousMode).
    /// </summary>
    public class VideoModeInfo : ReactiveObject, IDisposable
    {
        private readonly CompositeDisposable disposables = new CompositeDisposable();
        private readonly List<VideoRenderCameraMode> allModes = new List<VideoRenderCameraMode>();
        private readonly ObservableCollection<VideoRenderCameraMode> modes = new ObservableCollection<VideoRenderCameraMode>();
        private readonly ObservableCollection<double> frameRates = new ObservableCollection<double>();
        private double? selectedFps;
        private VideoRenderCameraMode selectedMode;
        private VideoRenderCameraMode previousMode;

        public VideoModeInfo()
        {
            this.WhenAnyValue(x => x.SelectedFps).Subscribe(_ => Refresh()).DisposeWith(disposables);
            PreFilter.WhenAnyValue(x => x.ShowAll).Skip(1).Subscribe(_ => Refresh()).DisposeWith(disposables);

            // The last mode actually picked stays as PreviousMode when the list is rebuilt.
            this.WhenAnyValue(x => x.SelectedMode)
                .Where(m => m != null)
                .Subscribe(m => PreviousMode = m)
                .DisposeWith(disposables);
        }

        public VideoModePreFilter PreFilter { get; } = new VideoModePreFilter();

        /// <summary>
        /// The modes listed: the pre-filtered modes of the selected frame rate (all of them when
        /// no frame rate is selected), largest first.
        /// </summary>
        public ObservableCollection<VideoRenderCameraMode> Modes => modes;

        public ObservableCollection<double> FrameRates => frameRates;

        public double? SelectedFps { get => selectedFps; set => this.RaiseAndSetIfChanged(ref selectedFps, value); }

        public VideoRenderCameraMode SelectedMode { get => selectedMode; set => this.RaiseAndSetIfChanged(ref selectedMode, value); }

        public VideoRenderCameraMode PreviousMode { get => previousMode; set => this.RaiseAndSetIfChanged(ref previousMode, value); }

        public void ShowAllModes()
        {
            PreFilter.ShowAll = true;
            Refresh();
        }

        public void AddModeRange(IEnumerable<VideoRenderCameraMode> range)
        {
            if (range == null)
                return;
            allModes.AddRange(range.Where(m => m != null && allModes.All(a => a.Index != m.Index)));
            Refresh();
        }

        public void ClearModes()
        {
            allModes.Clear();
            Refresh();
        }

        /// <summary>
        /// The mode with this index in the camera's list; null when there is none.
        /// </summary>
        public VideoRenderCameraMode FindCameraMode(int index) => allModes.FirstOrDefault(m => m.Index == index);

        private void Refresh()
        {
            var filtered = PreFilter.Apply(allModes).ToList();

            frameRates.Clear();
            foreach (var fps in filtered.Select(m => Math.Round(m.FrameRate, 2)).Distinct().OrderByDescending(f => f))
                frameRates.Add(fps);

            var shown = filtered
                .Where(m => SelectedFps == null || Math.Abs(Math.Round(m.FrameRate, 2) - SelectedFps.Value) < 0.01)
                .OrderByDescending(m => (long)m.Width * m.Height)
                .ThenByDescending(m => m.FrameRate)
                .ToList();
            modes.Clear();
            foreach (var m in shown)
                modes.Add(m);

            if (SelectedMode != null && !modes.Contains(SelectedMode))
                SelectedMode = null;
        }

        public void Dispose()
        {
            disposables.Dispose();
        }
    }
}
