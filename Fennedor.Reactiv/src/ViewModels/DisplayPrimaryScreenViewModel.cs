/*
 * Represents the primary-screen slot in the display settings layout. It holds one DisplayViewModel
 * and shows localized Heading and Text strings that follow culture changes. It is only a drop
 * target: a dropped DisplayViewModel is removed from whichever slot of the shared
 * DisplaySettingsViewModel its Allocation names, and then it becomes this slot's display. Unlike
 * the cast slot it has no CanUse check, so every qualifying display drag is offered a move. Its
 * subscriptions are held in one CompositeDisposable that Dispose releases.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Fennedor.Reactiv.ViewModels
{
    using GongSolutions.Wpf.DragDrop;
    using ReactiveUI;
    using System.Reactive.Concurrency;
    using System.Reactive.Subjects;
    using System.Windows;

    using Fennedor.Helpers;

    public class DisplayPrimaryScreenViewModel : ReactiveObject, IDropTarget, IDisposable
    {
        private bool disposed;
        private CompositeDisposable disposables = new CompositeDisposable();
        /// <summary>
        /// Supplies the slots that Drop clears; it is null in the designer constructor and after
        /// Dispose.
        /// </summary>
        private DisplaySettingsViewModel dsvm;
        private DisplayViewModel display;
        private ObservableAsPropertyHelper<string> heading;
        private ObservableAsPropertyHelper<string> text;
        [System.Obsolete("For designer use only")]
        public DisplayPrimaryScreenViewModel()
        {
            // Constant values serve design-time bindings, and no localization subscription is
            // made.
            this.heading = Observable.Return("Primary").ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.Heading).DisposeWith(disposables);
            this.text = Observable.Return("Main monitor").ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.Text).DisposeWith(disposables);
        }

        public DisplayPrimaryScreenViewModel(DisplaySettingsViewModel dsvm, string headingKey, string textKey)
        {
            this.dsvm = dsvm;
            // Recomputed on every culture change and delivered on the UI thread, so Heading and
            // Text update when the language switches.
            this.heading = LocalizationProviderHelper.Instance.CurrentCultureObservable.Select((_) => LocalizationProviderHelper.GetLocalizedValue<string>(headingKey)).ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.Heading).DisposeWith(disposables);
            this.text = LocalizationProviderHelper.Instance.CurrentCultureObservable.Select((_) => LocalizationProviderHelper.GetLocalizedValue<string>(textKey)).ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.Text).DisposeWith(disposables);
        }

        public DisplayViewModel Display
        {
            get => this.display;
            set => this.RaiseAndSetIfChanged(ref this.display, value);
        }

        public string Heading => this.heading.Value;
        public string Text => this.text.Value;

        void IDropTarget.DragOver(IDropInfo dropInfo)
        {
            if (dropInfo.Data is DisplayViewModel)
            {
                // Drag info is required, so only drags that carry it get the highlight and the
                // Move effect.
                if ((dropInfo != null ? dropInfo.DragInfo : null) != null)
                {
                    dropInfo.DropTargetAdorner = GongSolutions.Wpf.DragDrop.DropTargetAdorners.Highlight;
                    dropInfo.Effects = DragDropEffects.Move;
                }
            }
        }

        void IDropTarget.Drop(IDropInfo dropInfo)
        {
            var dragItem = dropInfo.Data as DisplayViewModel;

            if (dragItem != null)
            {
                // Clearing the source slot first keeps a display in at most one slot; for example,
                // a display whose Allocation is CastLeft empties dsvm.CastLeft before it is
                // assigned here.
                switch (dragItem.Allocation)
                {
                    case DisplayAllocation.Primary:
                        this.dsvm.Primary.Display = null;
                        break;

                    case DisplayAllocation.CastLeft:
                        this.dsvm.CastLeft.Display = null;
                        break;

                    case DisplayAllocation.CastRight:
                        this.dsvm.CastRight.Display = null;
                        break;

                    case DisplayAllocation.CastTop:
                        this.dsvm.CastTop.Display = null;
                        break;

                    case DisplayAllocation.CastTopLeft:
                        this.dsvm.CastTopLeft.Display = null;
                        break;

                    case DisplayAllocation.CastTopRight:
                        this.dsvm.CastTopRight.Display = null;
                        break;
                }

                // Assigned last, after the previous slot has been cleared.
                this.Display = dragItem;
            }
        }

        /// <summary>
        /// The disposed flag makes this method run its cleanup once; only the disposing path
        /// releases subscriptions and references.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.dsvm = null;
                    // Goes through the property, so a change notification is raised while the
                    // subscriptions are still alive.
                    this.Display = null;

                    if (this.disposables != null && !this.disposables.IsDisposed)
                    {
                        this.disposables.Dispose();
                    }

                    this.disposables = null;
                }

                this.disposed = true;
            }
        }
        ~DisplayPrimaryScreenViewModel() {
            Dispose(false);
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
