/*
 * Day view-model for a calendar control. It owns a CompositeDisposable and releases it on the
 * first Dispose call; any later call does nothing.
 */
using DynamicData;
using System;
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;

namespace Fennedor.Reactiv.ViewModels.Controls
{
    public class O365CalendarDayViewModel : ReactiveUI.ReactiveObject, IDisposable
    {

        private CompositeDisposable Disposables { get; } = new CompositeDisposable();

        #region IDisposable Support
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only the explicit Dispose path (disposing true) releases the bag, so any
                    // subscription added to Disposables ends together with this view-model.
                    Disposables?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
