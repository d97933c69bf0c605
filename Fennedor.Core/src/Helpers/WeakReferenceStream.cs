using System;
using System.IO;

namespace Fennedor.Helpers
{
    /// <summary>
    /// A read-through wrapper that holds its stream only weakly and never closes it, so a consumer
    /// that keeps the wrapper (such as a BitmapImage's StreamSource) does not keep the stream or
    /// its buffers alive; the owner closes the stream itself. Using it after the stream is gone
    /// throws ObjectDisposedException.
    /// </summary>
    public class WeakReferenceStream : Stream
    {
        private readonly WeakReference<Stream> inner;

        public WeakReferenceStream(Stream stream)
        {
            inner = new WeakReference<Stream>(stream ?? throw new ArgumentNullException(nameof(stream)));
        }

        private Stream Inner => inner.TryGetTarget(out var s) ? s : throw new ObjectDisposedException(nameof(WeakReferenceStream));

        private bool TryInner(out Stream stream) => inner.TryGetTarget(out stream);

        public override bool CanRead => TryInner(out var s) && s.CanRead;
        public override bool CanSeek => TryInner(out var s) && s.CanSeek;
        public override bool CanWrite => TryInner(out var s) && s.CanWrite;
        public override long Length => Inner.Length;

        public override long Position
        {
            get => Inner.Position;
            set => Inner.Position = value;
        }

        public override void Flush() => Inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => Inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => Inner.Seek(offset, origin);
        public override void SetLength(long value) => Inner.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => Inner.Write(buffer, offset, count);
    }
}
