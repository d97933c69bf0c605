/*
 * Holds the observable state of one popup layer: whether it is shown, which view model it
 * displays, and its horizontal offset. Each setter stores the value and raises a change
 * notification only when it differs from the stored one, so bound views refresh without redundant
 * events.
 */
using ReactiveUI;
using System;

namespace Fennedor.Reactiv.Services
{
    public class CustomPopupLayerService : ReactiveObject, IDisposable
    {
        private bool showPopup;
        private ReactiveObject currentPopup;
        private double popupXPosOffset;

        public bool ShowPopup
        {
            get
            {
                return showPopup;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref showPopup, value);
            }
        }

        public ReactiveObject CurrentPopup
        {
            get
            {
                return currentPopup;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref currentPopup, value);
            }
        }

        public double PopupXPosOffset
        {
            get
            {
                return popupXPosOffset;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref popupXPosOffset, value);
            }
        }

        #region DISPOSE PATTERN
        private bool disposedValue;
        /// <summary>
        /// Only records the first call in disposedValue; nothing is released, and repeated calls do
        /// nothing more.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization has no effect here because the class declares no finalizer.
            System.GC.SuppressFinalize(this);
        }

        #endregion
    }
}
