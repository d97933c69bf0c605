using System;
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels.Calendar
{
    public class MeetingListViewModel : ReactiveObject, IDisposable
    {
        #region IDisposable Support
        private bool disposedValue;

        /// <summary>
        /// Only the flag is set; there are no resources to release. A second Dispose call does
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
