/*
 * Code-behind for a calendar board control: the constructor loads its XAML, and Dispose releases
 * the control's composite disposable once, while the disposedValue flag makes repeated calls do
 * nothing.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Reactiv.Controls.Views.Controls
{
    public partial class O365CalendarBoardView : UserControl, IDisposable
    {
        private bool disposedValue;
        private CompositeDisposable Disposables { get; } = new CompositeDisposable();

        public O365CalendarBoardView()
        {
            InitializeComponent();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disposables.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
