/*
 * Extends MediaItemViewModel with observable size, hosted element and close command properties for
 * a lightbox, each raising ReactiveUI change notifications and excluded from XML serialization.
 * Disposal releases the owned CompositeDisposable once, then chains to the base class.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Xml.Serialization;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    public class LightBoxViewModel : MediaItemViewModel
    {
        private int containedWidth;

        private int containedHeight;

        private object uiElementContained;

        private bool disposed;

        private CompositeDisposable disposables = new CompositeDisposable();

        public LightBoxViewModel()
        {
        }

        [XmlIgnore]
        public int ContainedWidth
        {
            get => this.containedWidth;
            set => this.RaiseAndSetIfChanged(ref this.containedWidth, value);
        }

        [XmlIgnore]
        public int ContainedHeight
        {
            get => this.containedHeight;
            set => this.RaiseAndSetIfChanged(ref this.containedHeight, value);
        }

        [XmlIgnore]
        public object UIElementContained
        {
            get => this.uiElementContained;
            set => this.RaiseAndSetIfChanged(ref this.uiElementContained, value);
        }

        [XmlIgnore]
        public ReactiveCommand<LightBoxViewModel, Unit> CloseCommand { get; set; }

        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls skip releasing the container again, though the
            // base call still runs every time.
            if (!this.disposed)
            {
                // The container is released only when disposing is true, not when called with
                // false.
                if (disposing)
                {
                    this.disposables.Dispose();
                    this.disposables = null;
                }

                this.disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
