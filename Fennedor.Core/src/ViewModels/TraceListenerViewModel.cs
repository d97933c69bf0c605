/*
 * Collects trace text in memory for display. The Write and WriteLine overrides each take lockObj
 * and hand the append, plus a PropertyChanged raise for TraceOutput, to UIThreadHelper.Run, so
 * bindings re-read the grown text.
 */
using Fennedor.Extensions;

namespace Fennedor.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Text;
    using Fennedor.Helpers;

    public class TraceListenerViewModel : TraceListener, INotifyPropertyChanged
    {
        private StringBuilder builder = new StringBuilder();
        private readonly object lockObj = new object();

        public TraceListenerViewModel()
            :base()
        {
        }

        /// <summary>
        /// Builds a new string from everything appended so far on each read; nothing in this class
        /// clears the builder.
        /// </summary>
        public string TraceOutput => builder.ToString();

        public override void Write(string message)
        {
            lock (lockObj)
            {
                UIThreadHelper.Run((Action)(() =>
                {
                    builder.Append(message);
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(TraceOutput)));
                }));
            }
        }

        public override void WriteLine(string message)
        {
            lock (lockObj)
            {
                UIThreadHelper.Run((Action)(() =>
                {
                    builder.AppendLine(message);
                    this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(TraceOutput)));
                }));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
    }
}
