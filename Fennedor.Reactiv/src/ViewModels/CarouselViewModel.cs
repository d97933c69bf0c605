/*
 * Holds the settings of a 3D carousel of media items, mapped to XML attributes and elements so
 * they round-trip through serialization. LookDirection and CameraPosition are kept as
 * comma-separated text for the XML, and two reactive pipelines parse them with ParseTripleValues
 * into the Vector3D and Point3D read-only properties a view can bind to. A third pipeline watches
 * AbsolutePath and, for a folder, appends its image files to Items as ImageViewModel entries. All
 * three subscriptions live in one CompositeDisposable that Dispose releases.
 */
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Media.Media3D;
using Fennedor.Helpers.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Fennedor.Reactiv.ViewModels
{
    /// <summary>
    /// Provides access to the data and behaviours of a Content instance.
    /// </summary>
    public class CarouselViewModel : MediaItemViewModel
    {
        private bool disposed;
        private string borderColor;
        private double borderSize;
        /// <summary>
        /// Starts as an empty collection so Items is never null before XML fills it or the folder
        /// scan appends to it.
        /// </summary>
        private ObservableCollection<MediaItemViewModel> items = new ObservableCollection<MediaItemViewModel>();
        private double fieldOfView;
        private bool reflection;

        private string lookDirection;
        /// <summary>
        /// Backing helper for LookDirection3D; it holds the default vector until the first parsed
        /// value arrives through the main-thread scheduler.
        /// </summary>
        private ObservableAsPropertyHelper<Vector3D> lookDirection3D;

        private string cameraPosition;
        private ObservableAsPropertyHelper<Point3D> cameraPosition3D;

        private double frontItemGap;
        private double itemGap;
        private double tiltAngle;
        private double popoutDistance;
        /// <summary>
        /// Owns every subscription made in the constructor; Dispose releases it and sets the field
        /// to null.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();

        public CarouselViewModel()
        {
            // helper callbacks to convert these parameter stored as string, into respective types, useful for xml serialisations
            this.WhenAnyValue(x => x.LookDirection, ld => ConvertToVector3D(ld))
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.LookDirection3D, out lookDirection3D)
                .DisposeWith(this.disposables);

            this.WhenAnyValue(x => x.CameraPosition, cp => ConvertToPoint3D(cp))
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.CameraPosition3D, out cameraPosition3D)
                .DisposeWith(this.disposables);
                
            // Each new AbsolutePath is scanned, but Items is not cleared first, so images found
            // for a later path are added after whatever is already there, including items read
            // from XML.
            this.WhenAnyValue(x => x.AbsolutePath)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(path =>
                {
                    if (Directory.Exists(path))
                    {
                        // Only the folder's top level is scanned, and the extension test is
                        // case-sensitive, so a file named photo.JPG is not picked up.
                        foreach (var s in Directory.EnumerateFiles(path, "*.*", System.IO.SearchOption.TopDirectoryOnly).Where(s => s.EndsWith(".jpg") || s.EndsWith(".png") || s.EndsWith(".bmp")))
                        {
                            Items.Add(new ImageViewModel() { AbsolutePath = s } as MediaItemViewModel);
                        }
                    }
                })
                .DisposeWith(this.disposables);


        }

        [XmlAttribute("BorderColor")]
        public string BorderColor
        {
            get { return borderColor; }
            set { this.RaiseAndSetIfChanged(ref borderColor, value); }
        }

        [XmlAttribute("BorderSize")]
        public double BorderSize
        {
            get { return borderSize; }
            set { this.RaiseAndSetIfChanged(ref borderSize, value); }
        }

        /// <summary>
        /// XML child names choose the concrete type: a Button element becomes ButtonItemViewModel,
        /// Image an ImageViewModel and Video a VideoItemViewModel; these are the only three types
        /// listed for this array.
        /// </summary>
        [XmlArray("Items")]
        [XmlArrayItem("Button", Type = typeof(ButtonItemViewModel))]
        [XmlArrayItem("Image", Type = typeof(ImageViewModel))]
        [XmlArrayItem("Video", Type = typeof(VideoItemViewModel))]
        public ObservableCollection<MediaItemViewModel> Items
        {
            get { return items; }
            set { this.RaiseAndSetIfChanged(ref items, value); }
        }

        [XmlAttribute("FieldOfView")]
        public double FieldOfView
        {
            get { return fieldOfView; }
            set { this.RaiseAndSetIfChanged(ref fieldOfView, value); }
        }

        [XmlAttribute("Reflection")]
        public bool Reflection
        {
            get { return reflection; }
            set { this.RaiseAndSetIfChanged(ref reflection, value); }
        }

        /// <summary>
        /// Stored as text such as "0,0,-1" for the XML attribute; each change is parsed into
        /// LookDirection3D.
        /// </summary>
        [XmlAttribute("LookDirection")]
        public string LookDirection
        {
            get { return lookDirection; }
            set { this.RaiseAndSetIfChanged(ref lookDirection, value); }
        }

        /// <summary>
        /// Computed from LookDirection and left out of the XML, so only the text form is saved.
        /// </summary>
        [XmlIgnore]
        public Vector3D LookDirection3D => lookDirection3D.Value;
          

        /// <summary>
        /// Same text format as LookDirection; each change is parsed into CameraPosition3D.
        /// </summary>
        [XmlAttribute("CameraPosition")]
        public string CameraPosition
        {
            get { return cameraPosition; }
            set { this.RaiseAndSetIfChanged(ref cameraPosition, value); }
        }

        [XmlIgnore]
        public Point3D CameraPosition3D => cameraPosition3D.Value;
            

        [XmlAttribute("FrontItemGap")]
        public double FrontItemGap
        {
            get { return frontItemGap; }
            set { this.RaiseAndSetIfChanged(ref frontItemGap, value); }
        }

        [XmlAttribute("ItemGap")]
        public double ItemGap
        {
            get { return itemGap; }
            set { this.RaiseAndSetIfChanged(ref itemGap, value); }
        }

        [XmlAttribute("TiltAngle")]
        public double TiltAngle
        {
            get { return tiltAngle; }
            set { this.RaiseAndSetIfChanged(ref tiltAngle, value); }
        }

        [XmlAttribute("PopoutDistance")]
        public double PopoutDistance
        {
            get { return popoutDistance; }
            set { this.RaiseAndSetIfChanged(ref popoutDistance, value); }
        }

        /// <summary>
        /// Missing or unparsable parts become 0, so a null string gives the vector (0,0,0).
        /// </summary>
        private Vector3D ConvertToVector3D(string position)
        {
            ParseTripleValues(position, out double x, out double y, out double z);
            return new Vector3D(x, y, z);
        }

        private Point3D ConvertToPoint3D(string position)
        {
            ParseTripleValues(position, out double x, out double y, out double z);
            return new Point3D(x, y, z);
        }

        /// <summary>
        /// Splits CSV delimited text into 3 values, if fewer values specified, returns 0
        /// </summary>
        /// <param name="str"></param>
        /// <param name="val1"></param>
        /// <param name="val2"></param>
        /// <param name="val3"></param>
        private static void ParseTripleValues(string str, out double val1, out double val2, out double val3)
        {
            // All three outputs start at 0, so any part that is absent or fails to parse stays 0,
            // and null or empty text returns straight away with (0,0,0).
            val1 = val2 = val3 = 0d;
            if (string.IsNullOrEmpty(str))
            {
                return;
            }
            // Splitting on commas first means TryParse never sees a comma as a thousands
            // separator. Example: "1.5, 2" splits into "1.5" and " 2"; Float allows the leading
            // space, giving (1.5, 2, 0). Parts after the third are ignored.
            string[] values = str.Split(',');
            var len = values.Length;
            if (len >= 1)
            {
                // InvariantCulture keeps the dot as the decimal separator whatever the machine
                // locale; a failed TryParse writes 0 to its out value.
                double.TryParse(values[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val1);
                if (len >= 2)
                {
                    double.TryParse(values[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val2);
                    if (len >= 3)
                    {
                        double.TryParse(values[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val3);
                    }
                }

            }
        }

        /// <summary>
        /// The disposed flag makes the subscriptions get released once even if Dispose is called
        /// again; base.Dispose is still called every time.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposables.Dispose();
                    disposables = null;
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
