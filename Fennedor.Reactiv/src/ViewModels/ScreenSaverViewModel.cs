/*
 * Shows a screen saver after the user has been idle for TimeOut seconds and hides it when input
 * resumes. A 250 ms dispatcher timer polls IdleTimeDetector and toggles IsVisible. Each IsVisible
 * change is passed as the argument to the background item's ScreenSaverCommand and to this item's
 * own. Background and TimeOut are written to XML; IdleTime is not. Dispose stops the timer and
 * ends the IsVisible subscription.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Threading;
using System.Xml.Serialization;
using ReactiveUI;
using Fennedor.Helpers;

namespace Fennedor.Reactiv.ViewModels
{

    public class ScreenSaverViewModel : MediaItemViewModel
    {
        private DispatcherTimer timer = null;
        
        private MediaItemViewModel background = null;
        /// <summary>
        /// The XML element name picks the concrete type: SlideShow, Image or Video.
        /// </summary>
        [XmlElement("SlideShow", typeof(SlideShowViewModel))]
        [XmlElement("Image", typeof(ImageViewModel))]
        [XmlElement("Video", typeof(VideoItemViewModel))]
        public MediaItemViewModel Background
        {
            get { return background; }
            set { this.RaiseAndSetIfChanged(ref background, value); }
        }

        private IdleTimeInfo idleTime = null;
        [XmlIgnore]
        public IdleTimeInfo IdleTime
        {
            get { return idleTime; }
            set { this.RaiseAndSetIfChanged(ref idleTime, value); }
        }

        /// <summary>
        /// In seconds; idle time at or above this shows the screen saver.
        /// </summary>
        private int timeOut = 60;
        [XmlAttribute("TimeOut")]
        public int TimeOut
        {
            get { return timeOut; }
            set { this.RaiseAndSetIfChanged(ref timeOut, value); }
        }

        private bool disposed = false;
        private System.Reactive.Disposables.CompositeDisposable disposables = new System.Reactive.Disposables.CompositeDisposable();

        public ScreenSaverViewModel()
        {
            IdleTime = new IdleTimeInfo();
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(250);
            timer.Tick += TimerHandler;
            timer.Start();

            this.WhenAnyValue(x => x.IsVisible)
                .Subscribe(x =>
                {
                    // Background may be null. The empty error handlers absorb command failures
                    // instead of letting them throw.
                    background?.ScreenSaverCommand?.Execute(x).Subscribe(_ => { }, _ => { });
                    ScreenSaverCommand.Execute(x).Subscribe(_ => { }, _ => { });
                })
                .DisposeWith(disposables);

        }

        private void TimerHandler(object sender, EventArgs e)
        {
            IdleTime = IdleTimeDetector.GetIdleTimeInfo();
            // With TimeOut 60, an idle reading of 60.0 s shows the screen saver and 59.9 s does
            // not.
            if (idleTime.IdleTime.TotalSeconds >= timeOut)
            {
                if (!IsVisible)
                {
                    IsVisible = true;
                }
            }
            else
            {
                if (IsVisible)
                {
                    // A visible screen saver is hidden only when idle time is above 0.25 s; a
                    // reading at or under 0.25 s leaves it shown.
                    if (idleTime.IdleTime.TotalSeconds > 0.25)
                    {
                        IsVisible = false;
                    }
                }
            }

        }

        protected override void Dispose(bool disposing)
        {
            // Repeated calls skip the cleanup, but base.Dispose still runs on each call.
            if (!disposed)
            {
                if (disposing)
                {
                    if (timer != null)
                    {
                        timer.Stop();
                        timer.Tick -= TimerHandler;
                    }
                    disposables.Dispose();
                    disposables = null;
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }
    }

}
