/*
 * Represents one cast-screen slot in the display settings layout and holds the DisplayViewModel
 * currently assigned to it. Heading and Text are localized strings that are recomputed each time
 * the culture observable fires. CanUse tracks whether enough displays are connected. As a drag
 * source the slot offers its current display. As a drop target it accepts a DisplayViewModel,
 * clears the slot of the shared DisplaySettingsViewModel that the display's Allocation names, and
 * then takes the display itself. Its subscriptions live in one CompositeDisposable, which Dispose
 * releases.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;


using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    using System.Linq;
    using System.Management;
    using System.Reactive.Subjects;
    using System.Windows;

    using Fennedor.Helpers;
    using GongSolutions.Wpf.DragDrop;

    public class DisplayCastScreenViewModel : ReactiveObject, IDragSource, IDropTarget, IDisposable
    {
        private bool disposed;
        /// <summary>
        /// Shared settings view model whose Primary and Cast slots Drop clears; it is left null by
        /// the designer constructor and after Dispose.
        /// </summary>
        private DisplaySettingsViewModel dsvm;
        private ObservableAsPropertyHelper<bool> canUse;
        /// <summary>
        /// Owns the property-helper subscriptions; Dispose disposes it and then drops the
        /// reference.
        /// </summary>
        private CompositeDisposable disposables = new CompositeDisposable();
        private DisplayViewModel display;
        private ObservableAsPropertyHelper<string> heading;
        private ObservableAsPropertyHelper<string> text;
        [System.Obsolete("For designer use only")]
        public DisplayCastScreenViewModel()
        {
            // Constant single-value observables give fixed design-time values, with no
            // localization or display source involved.
            this.heading = Observable.Return("Cast #1").ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.Heading).DisposeWith(disposables);
            this.text = Observable.Return("Second monitor").ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.Text).DisposeWith(disposables);
            this.canUse = Observable.Return(true).ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.CanUse).DisposeWith(disposables);
        }

        public DisplayCastScreenViewModel(DisplaySettingsViewModel dsvm, int minimum, string headingKey, string textKey)
        {
            this.dsvm = dsvm;
            // Each culture change re-reads the resource under headingKey, and ObserveOn delivers
            // the new value on the UI thread before the property change is raised.
            this.heading = LocalizationProviderHelper.Instance.CurrentCultureObservable.Select((_) => LocalizationProviderHelper.GetLocalizedValue<string>(headingKey)).ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.Heading).DisposeWith(disposables);
            this.text = LocalizationProviderHelper.Instance.CurrentCultureObservable.Select((_) => LocalizationProviderHelper.GetLocalizedValue<string>(textKey)).ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.Text).DisposeWith(disposables);
            // StartWith(0) keeps CanUse false until the first count change, unless minimum is zero
            // or less; with minimum 2, counts of 1 and then 2 give false and then true.
            this.canUse = dsvm.ConnectedDisplaySource.CountChanged.StartWith(0).Select(count => count >= minimum).ObserveOn(RxApp.MainThreadScheduler).ToProperty(this, x => x.CanUse).DisposeWith(disposables);
        }

        private static bool GetCanEnableCast(DisplayViewModel display)
        {
            return display != null;
        }

        public DisplayViewModel Display
        {
            get => this.display;
            // RaiseAndSetIfChanged notifies only when the reference changes, so assigning the same
            // display again raises nothing.
            set => this.RaiseAndSetIfChanged(ref this.display, value);
        }

        public bool CanUse => this.canUse.Value;
        public string Heading => this.heading.Value;
        public string Text => this.text.Value;

        void IDragSource.StartDrag(IDragInfo dragInfo)
        {
            // The drag payload is the assigned display itself, and the effect is Move only when
            // there is one.
            dragInfo.Data = this.Display;
            dragInfo.Effects = dragInfo.Data != null ? DragDropEffects.Move : DragDropEffects.None;
        }

        bool IDragSource.CanStartDrag(IDragInfo dragInfo)
        {
            // Refuses to start a drag from an empty slot.
            return this.Display != null;
        }

        void IDragSource.Dropped(IDropInfo dropInfo)
        {
        }

        void IDragSource.DragCancelled()
        {
        }

        public void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo)
        {
        }

        bool IDragSource.TryCatchOccurredException(Exception exception)
        {
            return false;
        }

        void IDropTarget.DragOver(IDropInfo dropInfo)
        {
            // Only DisplayViewModel payloads that come with drag info get the highlight and an
            // effect; other drags leave dropInfo untouched here.
            if (dropInfo.Data is DisplayViewModel)
            {
                if ((dropInfo != null ? dropInfo.DragInfo : null) != null)
                {
                    dropInfo.DropTargetAdorner = GongSolutions.Wpf.DragDrop.DropTargetAdorners.Highlight;
                    // A slot without enough connected displays still shows the highlight but
                    // refuses the move.
                    dropInfo.Effects = this.CanUse ? DragDropEffects.Move : DragDropEffects.None;
                }
            }
        }

        void IDropTarget.Drop(IDropInfo dropInfo)
        {
            var dragItem = dropInfo.Data as DisplayViewModel;

            if (dragItem != null)
            {
                // Clears the slot named by the display's Allocation so the display does not appear
                // in two slots; an Allocation outside these six cases clears nothing.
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

                this.Display = dragItem;
            }
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing, and the finalizer path (disposing
        /// false) only sets that flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.dsvm = null;
                    // Clearing through the property raises a change notification, so bound views
                    // release the display before the subscriptions end.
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

        ~DisplayCastScreenViewModel() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
