/*
 * A dialog view model that tracks whether a countdown has finished, exposes a bindable flag for
 * collapsing the pop-up background, and closes itself through a dialog host session. Only
 * TriggerCollapseDialogPopUpBG raises ReactiveUI change notifications. The host must assign
 * Session before Close is called.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Helpers;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    public class MotionSensorCountdownViewModel : ReactiveObject<CustomMessageBoxResult>, IDialogHostSessionRequired, IDisposable
    {
        #region Constructors

        public MotionSensorCountdownViewModel() 
        {

        }

        #endregion

        /// <summary>
        /// Changed only by ResetCountdown and SetCountdownComplete; its setter raises no change
        /// notification, so bound views are not told when it flips.
        /// </summary>
        public bool CountdownComplete { get; private set; }

        public ViewModelActivator Activator { get; } = new ViewModelActivator();

        private CompositeDisposable Disposables { get; } = new CompositeDisposable();

        public void ResetCountdown()
        {
            CountdownComplete = false;
        }

        public void SetCountdownComplete()
        {
            CountdownComplete = true;
        }


        public async Task Close()
        {
            // Session is read when the delegate runs on the UI thread, so it must be assigned by
            // then or the call throws.
            await Fennedor.Helpers.UIThreadHelper.RunAsync(() => Session.Close() );
        }


        #region [props]

        private bool triggerCollapseDialogPopUpBG;
        public bool TriggerCollapseDialogPopUpBG
        {
            get => triggerCollapseDialogPopUpBG;
            // RaiseAndSetIfChanged stores the value and notifies only when it differs from the
            // current one.
            set => this.RaiseAndSetIfChanged(ref triggerCollapseDialogPopUpBG, value);
        }

        #endregion


        #region [iDialogHostSessionRequired]
        public IDialogHostSession Session { get; set; }
        #endregion

        #region [IDisposable]

        private bool disposedValue;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Only the flag is set, so later calls skip this block and do nothing further.
                disposedValue = true;
            }
        }


        public void Dispose()
        {
            this.Dispose(true);
        }


        #endregion
    }
}
