/*
 * A ReactiveUI view model that exposes two bindable flags, IsMoving and IsSingleTouch, which raise
 * change notifications, and two parameterless commands. Both commands are created in the
 * constructor and tracked in one CompositeDisposable, which Dispose(true) releases.
 */
using System;
using System.Reactive.Disposables;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
    public class SmartInsertViewModel : ReactiveUI.ReactiveObject, IDisposable
    {
        /// <summary>
        /// Holds both commands, so a single Dispose call releases them together.
        /// </summary>
        private CompositeDisposable compositeDisposable = new CompositeDisposable();
        private bool isMoving;
        private bool isSingleTouch;

        public SmartInsertViewModel()
        {
            HorizontalSelector = ReactiveUI.ReactiveCommand.Create(() =>
            {
            }).DisposeWith(compositeDisposable);

            VerticalSelector = ReactiveUI.ReactiveCommand.Create(() =>
            {
            }).DisposeWith(compositeDisposable);
        }


        public bool IsMoving
        {
            get => isMoving;
            // RaiseAndSetIfChanged writes and notifies only when the value differs, so setting
            // true twice raises one notification.
            set => this.RaiseAndSetIfChanged(ref isMoving, value);
        }

        public bool IsSingleTouch
        {
            get => isSingleTouch;
            set => this.RaiseAndSetIfChanged(ref isSingleTouch, value);
        }

        public ReactiveUI.ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> HorizontalSelector { get; private set; }

        public ReactiveUI.ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> VerticalSelector { get; private set; }

        #region Dispose

        private bool disposedValue;
        /// <summary>
        /// disposedValue makes repeated calls do nothing, and only the disposing=true path releases
        /// the managed compositeDisposable.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    compositeDisposable.Dispose();
                }

                disposedValue = true;
            }
        }

        ~SmartInsertViewModel()
        {
            // Passes false so the finalizer path skips disposing compositeDisposable.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion Dispose

    }
}
