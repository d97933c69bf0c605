/*
 * Builds a product tour from the files of a folder and tracks which page is shown. LoadSteps turns
 * the folder's images, videos and .url shortcuts into TourStep pages in name order. The
 * constructor loads them once and subscribes ShowStep to TourIndex, so every index change, and the
 * initial index 0, fills in the address and kind flag for that page. IsOffline is read at
 * construction and again by RefreshContentCommand, which reshows the current page. The completed
 * state is stored inverted in PlayerSettings.ShowHomeHelpVideoAtStart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using Splat;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    /// <summary>
    /// One page of the tour: an image, a video file, or a web video (address).
    /// </summary>
    public class TourStep
    {
        public enum StepKind { Image, Video, WebVideo }

        public TourStep(StepKind kind, string address)
        {
            Kind = kind;
            Address = address;
        }

        public StepKind Kind { get; }

        public string Address { get; }
    }

    /// <summary>
    /// The product tour. Its pages are the files of the Tour folder beside the application, in
    /// name order: images (.png/.jpg), videos (.mp4/.wmv) and web videos (.url files holding the
    /// address). TourIndex is the page shown; changing it sets IsImage/IsVideo/IsWebVideo and the
    /// address for the page. Whether the tours were completed is the stored
    /// ShowHomeHelpVideoAtStart setting (not completed = offer the help at the next start).
    /// </summary>
    public class TourDialogViewModel : ReactiveObject, IEnableLogger
    {
        public const string TourFolderName = "Tour";

        /// <summary>
        /// May be null. ToggleToursCompleted then does nothing, and ToursCompleted reads as true
        /// because null != true.
        /// </summary>
        private readonly PlayerSettings playerSettings;

        public TourDialogViewModel(PlayerSettings playerSettings)
            : this(playerSettings, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TourFolderName))
        {
        }

        public TourDialogViewModel(PlayerSettings playerSettings, string tourFolder)
        {
            this.playerSettings = playerSettings;
            // Steps and IsOffline are set before the TourIndex subscription below, because
            // ShowStep reads both when it runs at subscription time.
            Steps = LoadSteps(tourFolder);
            IsOffline = !NetworkInterface.GetIsNetworkAvailable();

            RefreshContentCommand = ReactiveCommand.Create(() =>
            {
                IsOffline = !NetworkInterface.GetIsNetworkAvailable();
                // Reshows the current page so a web video skipped while offline can appear once
                // the network is back. Setting TourIndex to its same value would raise no change
                // and would not reach ShowStep.
                ShowStep(TourIndex);
            });

            // WhenAnyValue emits the current value at once, so page 0 is shown during
            // construction.
            this.WhenAnyValue(x => x.TourIndex).Subscribe(ShowStep);
        }

        public IReadOnlyList<TourStep> Steps { get; }

        public ReactiveCommand<Unit, Unit> RefreshContentCommand { get; }

        /// <summary>
        /// Marks the tours completed (true) or offers them again at the next start (false).
        /// </summary>
        public void ToggleToursCompleted(bool completed)
        {
            if (playerSettings == null)
                return;
            // Stored inverted: completed true writes false, so the help is not offered at the next
            // start.
            playerSettings.ShowHomeHelpVideoAtStart = !completed;
            playerSettings.Save();
        }

        public bool ToursCompleted => playerSettings?.ShowHomeHelpVideoAtStart != true;

        private int tourIndex;
        /// <summary>
        /// The page shown, kept within the pages.
        /// </summary>
        public int TourIndex
        {
            get => tourIndex;
            // The value is clamped before the compare. With 3 pages, 5 becomes 2 and -1 becomes 0,
            // and with no pages any value becomes 0. A clamped value equal to the current one
            // raises no change, so ShowStep does not run again.
            set => this.RaiseAndSetIfChanged(ref tourIndex, Steps.Count == 0 ? 0 : Math.Max(0, Math.Min(Steps.Count - 1, value)));
        }

        private bool isFinalPage;
        public bool IsFinalPage
        {
            get => isFinalPage;
            private set => this.RaiseAndSetIfChanged(ref isFinalPage, value);
        }

        private bool isImage;
        public bool IsImage
        {
            get => isImage;
            set => this.RaiseAndSetIfChanged(ref isImage, value);
        }

        private bool isVideo;
        public bool IsVideo
        {
            get => isVideo;
            set => this.RaiseAndSetIfChanged(ref isVideo, value);
        }

        private bool isWebVideo;
        public bool IsWebVideo
        {
            get => isWebVideo;
            set => this.RaiseAndSetIfChanged(ref isWebVideo, value);
        }

        private bool isOffline;
        public bool IsOffline
        {
            get => isOffline;
            set => this.RaiseAndSetIfChanged(ref isOffline, value);
        }

        private bool isBusy;
        public bool IsBusy
        {
            get => isBusy;
            set => this.RaiseAndSetIfChanged(ref isBusy, value);
        }

        private string imageAddress;
        public string ImageAddress
        {
            get => imageAddress;
            private set => this.RaiseAndSetIfChanged(ref imageAddress, value);
        }

        private string videoAddress;
        public string VideoAddress
        {
            get => videoAddress;
            private set => this.RaiseAndSetIfChanged(ref videoAddress, value);
        }

        /// <summary>
        /// Starts at about:blank and keeps its last value when a web video page is skipped offline.
        /// </summary>
        private string webVideoAddress = "about:blank";
        public string WebVideoAddress
        {
            get => webVideoAddress;
            private set => this.RaiseAndSetIfChanged(ref webVideoAddress, value);
        }

        private void ShowStep(int index)
        {
            // With 3 pages, index 2 is final, and an empty tour counts as final too.
            IsFinalPage = Steps.Count == 0 || index >= Steps.Count - 1;
            // Only reached when there are no pages, since TourIndex is clamped. The addresses and
            // flags then keep their values.
            if (index < 0 || index >= Steps.Count)
                return;

            var step = Steps[index];
            switch (step.Kind)
            {
                case TourStep.StepKind.Image:
                    ImageAddress = step.Address;
                    IsImage = true;
                    break;
                case TourStep.StepKind.Video:
                    VideoAddress = step.Address;
                    IsVideo = true;
                    break;
                case TourStep.StepKind.WebVideo:
                    // A web video needs the internet; offline the page stays empty.
                    if (!IsOffline)
                    {
                        WebVideoAddress = step.Address;
                        IsWebVideo = true;
                    }
                    break;
            }
        }

        public static IReadOnlyList<TourStep> LoadSteps(string folder)
        {
            var steps = new List<TourStep>();
            try
            {
                // A null, empty or missing folder gives an empty tour rather than an error.
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    return steps;

                // Files are ordered by full path ignoring case, so file names such as 01.png and
                // 02.mp4 set the page order.
                foreach (var file in Directory.EnumerateFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    // The extension is lowercased, so .PNG matches too. Files with other
                    // extensions are skipped.
                    switch (Path.GetExtension(file).ToLowerInvariant())
                    {
                        case ".png":
                        case ".jpg":
                        case ".jpeg":
                            steps.Add(new TourStep(TourStep.StepKind.Image, file));
                            break;
                        case ".mp4":
                        case ".wmv":
                            steps.Add(new TourStep(TourStep.StepKind.Video, file));
                            break;
                        case ".url":
                            string address = ReadUrl(file);
                            // A .url file whose address is missing or not absolute is dropped.
                            // IsWellFormedUriString returns false for null, which ReadUrl gives
                            // for a file of blank lines.
                            if (Uri.IsWellFormedUriString(address, UriKind.Absolute))
                                steps.Add(new TourStep(TourStep.StepKind.WebVideo, address));
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, such as an unreadable .url file, ends the scan, and the pages added
                // before it are still returned.
                LogHost.Default.Error(e, "Tour pages could not be read: " + folder);
            }
            return steps;
        }

        /// <summary>
        /// The address of a .url file: its "URL=" line (internet shortcut) or its first line.
        /// </summary>
        private static string ReadUrl(string file)
        {
            // Lines are trimmed and blank ones dropped before either lookup.
            var lines = File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            var urlLine = lines.FirstOrDefault(l => l.StartsWith("URL=", StringComparison.OrdinalIgnoreCase));
            // Substring(4) skips the four characters of "URL=", so "url=x" gives x. Without such a
            // line the first non-blank line is used, or null for an empty file.
            return urlLine != null ? urlLine.Substring(4) : lines.FirstOrDefault();
        }
    }
}
