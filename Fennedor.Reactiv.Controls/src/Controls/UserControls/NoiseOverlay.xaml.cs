/*
 * Draws animated random coloured noise into a WriteableBitmap shown by the image element, and
 * keeps named parameter sets as JSON files in a local folder. Dependency properties hold the
 * parameters. Setting OverlayRunning attaches or detaches OnRendering on
 * CompositionTarget.Rendering, which redraws at most once per _frameDuration milliseconds: it
 * erases the pixels listed in _lastPoints, then writes a fresh random set. On load the control
 * either saves a first settings file or applies the newest one, then fills OverlaySettingsList
 * from the folder. Resolution changes replace _bitmap and recompute _pixelCount, with the render
 * handler detached meanwhile.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fennedor.Reactiv.Controls.UserControls
{
    public partial class NoiseOverlay : UserControl
    {
        private const string SettingsFileName = "OverlaySettings.json";
        /// <summary>
        /// Relative path, so the folder resolves against the process working directory; each
        /// settings file is stored here as its ID plus ".json".
        /// </summary>
        private const string settingsFolderPath = "./NoiseOverlaySettings/";
        /// <summary>
        /// Bgra32 target that the image element displays; it is replaced whole on every resolution
        /// change, never resized.
        /// </summary>
        private WriteableBitmap _bitmap;
        /// <summary>
        /// Pixels written per frame, width × height × PixelPercentage truncated: 320×180 at 0.007
        /// is 57600 × 0.007 = 403.2, so 403.
        /// </summary>
        private int _pixelCount;
        /// <summary>
        /// Positions written in the previous frame, so the next frame zeroes only those instead of
        /// clearing the whole buffer.
        /// </summary>
        private List<Point> _lastPoints;
        /// <summary>
        /// Measures time since the last drawn frame; OnRendering restarts it on each draw.
        /// </summary>
        private Stopwatch _stopwatch;
        /// <summary>
        /// Milliseconds between drawn frames, 1000 / FPS; at 5 FPS that is 200.
        /// </summary>
        private double _frameDuration;
        private Random _random = new Random();

        /// <summary>
        /// Bounds used by the resolution button and UpdateResolution; the constructor also uses the
        /// minimums as the first bitmap size.
        /// </summary>
        private const int MinHorizontalResolution = 32;
        private const int MaxHorizontalResolution = 3840;
        private const int MinVerticalResolution = 18;
        private const int MaxVerticalResolution = 2160;

        /// <summary>
        /// Default false, so noise is off until this is set; each change calls StartNoise or
        /// StopNoise.
        /// </summary>
        public static readonly DependencyProperty OverlayRunningDependency = DependencyProperty.Register(nameof(OverlayRunning), typeof(bool), typeof(NoiseOverlay), new PropertyMetadata(false, OnOverlayRunningPropertyChanged));
        public bool OverlayRunning
        {
            get => (bool)GetValue(OverlayRunningDependency);
            set => SetValue(OverlayRunningDependency, value);
        }

        private static void OnOverlayRunningPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as NoiseOverlay;
            control.OnOverlayRunningChanged();
        }

        private void OnOverlayRunningChanged()
        {
            if (OverlayRunning)
            {
                StartNoise();
            }
            else
            {
                StopNoise();
            }
        }

        /// <summary>
        /// Each change toggles the visibility of Row1 and SettingsList in ShowDebug rather than
        /// setting it from the new value.
        /// </summary>
        public static readonly DependencyProperty ShowDebugUIDependency = DependencyProperty.Register(nameof(ShowDebugUI), typeof(bool), typeof(NoiseOverlay), new PropertyMetadata(false, OnShowDebugUIPropertyChanged));
        public bool ShowDebugUI
        {
            get => (bool)GetValue(ShowDebugUIDependency);
            set => SetValue(ShowDebugUIDependency, value);
        }

        private static void OnShowDebugUIPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as NoiseOverlay;
            control.ShowDebug();
        }

        /// <summary>
        /// Changing either resolution property runs UpdateResolution, which pulls the other axis to
        /// a 16:9 ratio.
        /// </summary>
        public static readonly DependencyProperty HorizontalResolutionProperty =
            DependencyProperty.Register(nameof(HorizontalResolution), typeof(int), typeof(NoiseOverlay), new FrameworkPropertyMetadata(320, OnHorizResolutionChanged));
        public int HorizontalResolution
        {
            get => (int)GetValue(HorizontalResolutionProperty);
            set => SetValue(HorizontalResolutionProperty, value);
        }

        public static readonly DependencyProperty VerticalResolutionProperty =
            DependencyProperty.Register(nameof(VerticalResolution), typeof(int), typeof(NoiseOverlay), new FrameworkPropertyMetadata(180, OnVertResolutionChanged));
        public int VerticalResolution
        {
            get => (int)GetValue(VerticalResolutionProperty);
            set => SetValue(VerticalResolutionProperty, value);
        }

        private static void OnVertResolutionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The values arrive as object, so this is a reference comparison; WPF calls this
            // callback only after the value has changed.
            if (e.OldValue != e.NewValue)
            {
                var control = d as NoiseOverlay;

                // isUpdating is set while UpdateResolution assigns both properties, so its own
                // assignments do not re-enter it.
                if (control != null && !control.isUpdating)
                {
                    control.UpdateResolution();
                }
            }
        }

        private static void OnHorizResolutionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != e.NewValue)
            {
                var control = d as NoiseOverlay;

                if (control != null && !control.isUpdating)
                {
                    control.UpdateResolution();
                }
            }
        }

        public static readonly DependencyProperty PixelPercentageProperty =
            DependencyProperty.Register(nameof(PixelPercentage), typeof(double), typeof(NoiseOverlay), new PropertyMetadata(0.007, OnPixelPercentageChanged));
        public double PixelPercentage
        {
            get => (double)GetValue(PixelPercentageProperty);
            set => SetValue(PixelPercentageProperty, value);
        }

        private static void OnPixelPercentageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as NoiseOverlay;
            if (control != null)
            {
                // Recomputes from the current bitmap size: a 320×180 bitmap at 0.01 gives 576
                // pixels per frame.
                control._pixelCount = (int)(control._bitmap.PixelWidth * control._bitmap.PixelHeight * (double)e.NewValue);
            }
        }

        /// <summary>
        /// Grey range for each noise pixel; OnRendering orders the pair with Min and Max, so
        /// swapped values still work.
        /// </summary>
        public static readonly DependencyProperty MinNoiseValueProperty =
            DependencyProperty.Register(nameof(MinNoiseValue), typeof(int), typeof(NoiseOverlay), new PropertyMetadata(128));
        public int MinNoiseValue
        {
            get => (int)GetValue(MinNoiseValueProperty);
            set => SetValue(MinNoiseValueProperty, value);
        }

        public static readonly DependencyProperty MaxNoiseValueProperty =
            DependencyProperty.Register(nameof(MaxNoiseValue), typeof(int), typeof(NoiseOverlay), new PropertyMetadata(138));
        public int MaxNoiseValue
        {
            get => (int)GetValue(MaxNoiseValueProperty);
            set => SetValue(MaxNoiseValueProperty, value);
        }
        /// <summary>
        /// Alpha of every noise pixel, 80 of 255 by default.
        /// </summary>
        public static readonly DependencyProperty AlphaProperty =
            DependencyProperty.Register(nameof(Alpha), typeof(byte), typeof(NoiseOverlay), new PropertyMetadata((byte)80));
        public byte Alpha
        {
            get => (byte)GetValue(AlphaProperty);
            set => SetValue(AlphaProperty, value);
        }
        /// <summary>
        /// Blend weight per channel between the grey value and a random value: 0 gives pure grey, 1
        /// fully random colour.
        /// </summary>
        public static readonly DependencyProperty ColorSaturationProperty =
            DependencyProperty.Register(nameof(ColorSaturation), typeof(double), typeof(NoiseOverlay), new PropertyMetadata(0.5));
        public double ColorSaturation
        {
            get => (double)GetValue(ColorSaturationProperty);
            set => SetValue(ColorSaturationProperty, value);
        }

        public static readonly DependencyProperty FPSProperty = DependencyProperty.Register(
            nameof(FPS),
            typeof(double),
            typeof(NoiseOverlay),
            new PropertyMetadata(5.0, OnFPSChanged)
        );
        public double FPS
        {
            get { return (double)GetValue(FPSProperty); }
            set { SetValue(FPSProperty, value); }
        }

        private static void OnFPSChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as NoiseOverlay;
            if (control != null)
            {
                // FPS 10 gives 100 ms. FPS 0 gives positive infinity, so once the stopwatch runs
                // the elapsed time never exceeds it and no further frame is drawn.
                control._frameDuration = 1000.0 / (double)e.NewValue;
            }
        }

        /// <summary>
        /// Bound list of saved settings, rebuilt from disk by LoadAllSettingsFiles.
        /// </summary>
        public ObservableCollection<OverlaySettings> OverlaySettingsList { get; set; } = new ObservableCollection<OverlaySettings>();

        public NoiseOverlay()
        {
            InitializeComponent();
            Loaded += NoiseOverlay_Loaded;
            _random = new Random();

            // Starts at the minimum 32×18, not the 320×180 property defaults; loaded settings or
            // the resolution button replace it.
            _bitmap = new WriteableBitmap(MinHorizontalResolution, MinVerticalResolution, 96, 96, PixelFormats.Bgra32, null);
            // 32 × 18 × 0.007 = 4.032, so 4 pixels per frame until the bitmap is rebuilt.
            _pixelCount = (int)(_bitmap.PixelWidth * _bitmap.PixelHeight * PixelPercentage);
            _lastPoints = new List<Point>();
            _stopwatch = new Stopwatch();

            image.Source = _bitmap;
            // Setting 5 equals the 5.0 default, so OnFPSChanged does not run; _frameDuration is
            // therefore set directly.
            FPS = 5;
            _frameDuration = 1000.0 / FPS;
        }

        private void StartNoise()
        {
            image.Visibility = Visibility.Visible;
            // Rendering fires once per WPF frame; the stopwatch check in OnRendering throttles
            // drawing to FPS.
            CompositionTarget.Rendering += OnRendering;
            _stopwatch.Start();
        }

        private void StopNoise()
        {
            // Hides the image but leaves the last frame in the bitmap; Stop pauses the stopwatch
            // without resetting it.
            image.Visibility = Visibility.Hidden;
            CompositionTarget.Rendering -= OnRendering;
            _stopwatch.Stop();
        }

        /// <summary>
        /// An absent or empty folder gets a first config saved from the current values; otherwise
        /// the most recently written file is applied. Either way the list is then rebuilt from
        /// disk.
        /// </summary>
        private async void NoiseOverlay_Loaded(object sender, RoutedEventArgs e)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(settingsFolderPath);
            if (!dirInfo.Exists || (dirInfo.GetFiles().Length == 0))
            {
                await SaveSettingsAsync(CreateNewID(), true);
            }
            else
            {
                await LoadLastSettingsAsync();
            }

            LoadAllSettingsFiles();
        }

        /// <summary>
        /// Applies a saved file's values to the properties and rebuilds the bitmap at the stored
        /// size. A missing file does nothing, and any exception is swallowed, leaving whatever was
        /// already assigned.
        /// </summary>
        public async Task LoadSettingsAsync(string settingsId)
        {
            string filePath = System.IO.Path.Combine(settingsFolderPath, $"{settingsId}.json");

            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    string json = System.IO.File.ReadAllText(filePath);
                    OverlaySettings settings = JsonConvert.DeserializeObject<OverlaySettings>(json);

                    // Each resolution assignment can run UpdateResolution and move the other axis
                    // toward 16:9; the bitmap below is built from the file's values, not from the
                    // properties.
                    VerticalResolution = settings.VerticalResolution;
                    HorizontalResolution = settings.HorizontalResolution;
                    PixelPercentage = settings.PixelPercentage;
                    MinNoiseValue = settings.MinNoiseValue;
                    MaxNoiseValue = settings.MaxNoiseValue;
                    Alpha = settings.Alpha;
                    ColorSaturation = settings.ColorSaturation;
                    FPS = settings.FPS;

                    // Detached while _bitmap is swapped, so no frame is drawn during the
                    // replacement.
                    CompositionTarget.Rendering -= OnRendering;

                    _bitmap = new WriteableBitmap(settings.HorizontalResolution, settings.VerticalResolution, 96, 96, PixelFormats.Bgra32, null);
                    // _lastPoints is kept; stale points outside the new bounds are skipped by the
                    // range check in OnRendering.
                    _pixelCount = (int)(_bitmap.PixelWidth * _bitmap.PixelHeight * PixelPercentage);
                    image.Source = _bitmap;
                    // No frames are drawn during this one-second wait.
                    await Task.Delay(1000);
                    if (OverlayRunning)
                    {
                        // Removing first leaves exactly one subscription even if StartNoise
                        // attached the handler during the wait.
                        CompositionTarget.Rendering -= OnRendering;
                        CompositionTarget.Rendering += OnRendering;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes each selected entry's file and list item; ToList copies the selection first
        /// because removing items from the bound collection changes SelectedItems during the loop.
        /// </summary>
        private void DeleteEntryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
               var filesToDelete = SettingsList.SelectedItems.Cast<OverlaySettings>().ToList();

                if (filesToDelete.Any())
                {
                    foreach (var file in filesToDelete)
                    {
                        OverlaySettingsList.Remove(file);
                        string filePath = System.IO.Path.Combine(settingsFolderPath, $"{file.ID}.json");
                        if (System.IO.File.Exists(filePath))
                        {
                            System.IO.File.Delete(filePath);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Picks the newest file by LastWriteTime and uses its name without extension as the ID;
        /// Loaded calls this only after finding files in the folder.
        /// </summary>
        public async Task LoadLastSettingsAsync()
        {
            DirectoryInfo dirInfo = new DirectoryInfo(settingsFolderPath);
            var lastModifiedFile = dirInfo.GetFiles().OrderByDescending(f => f.LastWriteTime).First();

            if (lastModifiedFile != null)
            {
                await LoadSettingsAsync(Path.GetFileNameWithoutExtension(lastModifiedFile.Name));
            }
        }

        /// <summary>
        /// Clears and refills from every *.json file; a file that fails to read or parse ends the
        /// loop, keeping the entries added before it.
        /// </summary>
        private void LoadAllSettingsFiles()
        {
            try
            {
                OverlaySettingsList.Clear();
                string[] files = System.IO.Directory.GetFiles(settingsFolderPath, "*.json");

                foreach (string file in files)
                {
                    var settings = JsonConvert.DeserializeObject<OverlaySettings>(System.IO.File.ReadAllText(file));
                    OverlaySettingsList.Add(settings);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Selecting an entry applies it immediately, rebuilding the bitmap.
        /// </summary>
        private async void SettingsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SettingsList.SelectedItem is OverlaySettings selectedSettings)
            {
                await LoadSettingsAsync(selectedSettings.ID);
            }
        }


        private void MyGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }
        public void ShowDebug()
        {
            Row1.Visibility = Row1.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            SettingsList.Visibility = SettingsList.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Next number is the highest second underscore-separated part of any ID plus one, with a
        /// timestamp: IDs NoiseConfig_1_… and NoiseConfig_4_… give NoiseConfig_5_ followed by
        /// yyyyMMddHHmmss. An ID whose second part is not an integer makes int.Parse throw.
        /// </summary>
        private string CreateNewID()
        {
            int configNumber = OverlaySettingsList.Count > 0 
                ? OverlaySettingsList.Max(o => int.Parse(o.ID.Split('_')[1])) + 1
                : 1;

            return $"NoiseConfig_{configNumber}_{DateTime.Now:yyyyMMddHHmmss}";
        }

        /// <summary>
        /// Writes the current values to the ID's file, replacing any file with that name, then
        /// rebuilds the list. Resolution is read from the live bitmap, not the properties.
        /// </summary>
        public async Task SaveSettingsAsync(string configId, bool createNew = false)
        {
            try
            {
                if (!Directory.Exists(settingsFolderPath))
                {
                    Directory.CreateDirectory(settingsFolderPath);
                }

                // Same numbering as CreateNewID, used only when configId is null or empty.
                int configNumber = OverlaySettingsList.Count > 0
                    ? OverlaySettingsList.Max(o => int.Parse(o.ID.Split('_')[1])) + 1
                    : 1;

                if (configId is null || configId == string.Empty) //it's a new setting to save
                {
                    // With createNew the ID is NoiseConfig_n without a timestamp; otherwise the
                    // last listed entry's ID is reused, so its file is overwritten.
                    var id = createNew
                        ? $"NoiseConfig_{configNumber}"
                        : OverlaySettingsList.Last().ID;

                    configId = id;
                }

                OverlaySettings settings = new OverlaySettings
                {
                    ID = configId,
                    PixelPercentage = PixelPercentage,
                    MinNoiseValue = MinNoiseValue,
                    MaxNoiseValue = MaxNoiseValue,
                    Alpha = Alpha,
                    ColorSaturation = ColorSaturation,
                    FPS = FPS,
                    HorizontalResolution = _bitmap.PixelWidth,
                    VerticalResolution = _bitmap.PixelHeight,
                    CreationTime = DateTime.Now
                };

                string json = JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(Path.Combine(settingsFolderPath, $"{settings.ID}.json"), json);

                // Rebuilds the list so it includes the file just written.
                LoadAllSettingsFiles();
            }
            catch (Exception)
            {
            }
        }

        private async void SaveNewEntryButton_Click(object sender, RoutedEventArgs e)
        {
            await SaveSettingsAsync(CreateNewID(), true);
        }

        private async void SaveOverwriteButton_Click(object sender, RoutedEventArgs e)
        {
            // Overwrites the selected entry with current values, then reapplies it, which rebuilds
            // the bitmap at the saved size.
            if (SettingsList.SelectedItem is OverlaySettings selectedSettings)
            {
                await SaveSettingsAsync(selectedSettings.ID);
                await LoadSettingsAsync(selectedSettings.ID);
            }
        }

        /// <summary>
        /// Runs every WPF frame while attached but draws only when the stopwatch is stopped or more
        /// than _frameDuration ms have passed. A draw zeroes the last frame's pixels, writes
        /// _pixelCount blended pixels at random positions, where repeats are possible, and marks
        /// the whole bitmap dirty. Any exception skips the frame.
        /// </summary>
        private unsafe void OnRendering(object sender, EventArgs e)
        {
            try
            {
                if (!_stopwatch.IsRunning || _stopwatch.Elapsed.TotalMilliseconds > _frameDuration)
                {
                    if (!_stopwatch.IsRunning)
                    {
                        _stopwatch.Start();
                    }
                    else
                    {
                        // Restart resets elapsed time to zero, so the next interval counts from
                        // this draw.
                        _stopwatch.Restart();
                    }

                    // Lock gives exclusive write access to BackBuffer until Unlock in the finally
                    // block.
                    _bitmap.Lock();
                    try
                    {
                        // Locally remove previous pixels instead clear whole image
                        foreach (Point point in _lastPoints)
                        {
                            int x = (int)point.X;
                            int y = (int)point.Y;

                            if (x >= 0 && x < _bitmap.PixelWidth && y >= 0 && y < _bitmap.PixelHeight) //sanity check
                            {
                                // Stride is bytes per row, which may include padding, and each
                                // Bgra32 pixel is 4 bytes; dividing by 4 indexes 32-bit ints. x=3,
                                // y=2 at stride 1280 gives byte 2572, int 643.
                                int index = y * _bitmap.BackBufferStride + x * 4;

                                if (index >= 0 && index / 4 < (_bitmap.BackBufferStride * _bitmap.PixelHeight) / 4)
                                {
                                    ((int*)_bitmap.BackBuffer)[index / 4] = 0; //clear the pixel
                                }
                            }
                        }

                        IntPtr buffer = _bitmap.BackBuffer;
                        _lastPoints.Clear();

                        // Random.Next(n) returns 0 to n−1, so new positions always lie inside the
                        // bitmap.
                        for (int i = 0; i < _pixelCount; i++)
                        {
                            int x = _random.Next(_bitmap.PixelWidth);
                            int y = _random.Next(_bitmap.PixelHeight);

                            _lastPoints.Add(new Point(x, y));

                            //set colors
                            byte greyColor = (byte)_random.Next(Math.Min(MinNoiseValue, MaxNoiseValue), Math.Max(MinNoiseValue, MaxNoiseValue));

                            // The grey value above uses an exclusive upper bound, so the defaults
                            // give 128 to 137. Each channel blends grey and a random value:
                            // saturation 0.5, grey 130 and random 200 give 65 + 100 = 165.
                            byte randomRed = (byte)((1 - ColorSaturation) * greyColor + ColorSaturation * _random.Next(256));
                            byte randomGreen = (byte)((1 - ColorSaturation) * greyColor + ColorSaturation * _random.Next(256));
                            byte randomBlue = (byte)((1 - ColorSaturation) * greyColor + ColorSaturation * _random.Next(256));

                            System.Windows.Media.Color noiseColor = System.Windows.Media.Color.FromArgb(Alpha, randomRed, randomGreen, randomBlue);

                            // Set the pixel color
                            int pixelIndex = y * _bitmap.BackBufferStride + x * 4;
                            // A<<24 | R<<16 | G<<8 | B, stored as an int on a little-endian
                            // machine, lays the bytes out as B, G, R, A, the Bgra32 order.
                            if (pixelIndex >= 0 && pixelIndex / 4 < (_bitmap.BackBufferStride * _bitmap.PixelHeight) / 4)
                            {
                                ((int*)buffer)[pixelIndex / 4] = (noiseColor.A << 24) | (noiseColor.R << 16) | (noiseColor.G << 8) | noiseColor.B;
                            }
                        }

                        // The whole area is marked dirty because erased and new pixels are
                        // scattered across the image.
                        _bitmap.AddDirtyRect(new Int32Rect(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight));
                    }
                    finally
                    {
                        _bitmap.Unlock();
                    }
                }
            }
            catch (AccessViolationException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clamps each parsed value to its bounds; a failed parse leaves 0 from TryParse. Each
        /// property assignment runs UpdateResolution, which derives vertical from horizontal, so
        /// 1920 and 500 end as 1920×1080, and a horizontal 0 ends as 32×18.
        /// </summary>
        private async void UpdateResolutionButton_Click(object sender, RoutedEventArgs e)
        {
            bool parseSuccess1 = int.TryParse(HorizontalResolutionTextBox.Text, out int newHorizontalResolution);
            bool parseSuccess2 = int.TryParse(VerticalResolutionTextBox.Text, out int newVerticalResolution);

            if (parseSuccess1)
            {
                newHorizontalResolution = Clamp(newHorizontalResolution, MinHorizontalResolution, MaxHorizontalResolution);
            }

            if (parseSuccess2)
            {
                newVerticalResolution = Clamp(newVerticalResolution, MinVerticalResolution, MaxVerticalResolution);
            }

            HorizontalResolution = newHorizontalResolution;
            VerticalResolution = newVerticalResolution;
            CompositionTarget.Rendering -= OnRendering;
            // Cleared because the old positions belong to the previous bitmap.
            _lastPoints.Clear();
            _bitmap = new WriteableBitmap(HorizontalResolution, VerticalResolution, 96, 96, PixelFormats.Bgra32, null);
            _pixelCount = (int)(_bitmap.PixelWidth * _bitmap.PixelHeight * PixelPercentage);
            image.Source = _bitmap;
            await Task.Delay(1000);
            if (OverlayRunning)
            {
                CompositionTarget.Rendering -= OnRendering;
                // Removing first leaves a single subscription even if StartNoise ran during the
                // wait.
                CompositionTarget.Rendering += OnRendering;
            }
        }

        /// <summary>
        /// Guards UpdateResolution against re-entry from the property callbacks its own assignments
        /// trigger.
        /// </summary>
        private bool isUpdating = false;

        /// <summary>
        /// Enforces 16:9 by deriving vertical from horizontal and then horizontal from the clamped
        /// vertical. Math.Round rounds halves to even: 1000 gives 562.5, then 562, then 999.1,
        /// rounded to 999. A width of 5000 gives vertical 2812, clamped to 2160, so the width
        /// becomes 3840.
        /// </summary>
        private void UpdateResolution()
        {
            if (isUpdating) return;
            isUpdating = true;
            double aspectRatio = 16.0 / 9.0;

            int newVerticalResolution = (int)Math.Round(HorizontalResolution / aspectRatio);
            VerticalResolution = Clamp(newVerticalResolution, MinVerticalResolution, MaxVerticalResolution);

            int newHorizontalResolution = (int)Math.Round(VerticalResolution * aspectRatio);
            HorizontalResolution = Clamp(newHorizontalResolution, MinHorizontalResolution, MaxHorizontalResolution);
            isUpdating = false;
        }

        private static int Clamp(int value, int minValue, int maxValue)
        {
            if (value < minValue) return minValue;
            if (value > maxValue) return maxValue;
            return value;
        }
    }
}
