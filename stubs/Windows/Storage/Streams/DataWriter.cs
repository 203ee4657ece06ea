// Stand-in for WinRT Windows.Storage.Streams.DataWriter: bytes written, detached as a buffer.
using System.Collections.Generic;

namespace Windows.Storage.Streams
{
    public sealed class DataWriter
    {
        private readonly List<byte> _bytes = new List<byte>();

        public void WriteBytes(byte[] value) => _bytes.AddRange(value);

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(_bytes.ToArray());
            _bytes.Clear();
            return buffer;
        }
    }
}
