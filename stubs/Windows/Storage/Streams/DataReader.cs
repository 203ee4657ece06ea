// Stand-in for WinRT Windows.Storage.Streams.DataReader: reads the bytes of a buffer in order.
using System;

namespace Windows.Storage.Streams
{
    public sealed class DataReader : IDisposable
    {
        private readonly byte[] _bytes;

        private int _position;

        private DataReader(byte[] bytes)
        {
            _bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(((ByteBuffer)buffer).Bytes);

        /// <summary>
        /// Fills the array from the buffer; fewer bytes left than asked for throw, as WinRT does.
        /// </summary>
        public void ReadBytes(byte[] value)
        {
            if (_bytes.Length - _position < value.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "not enough bytes in the buffer");
            }

            Array.Copy(_bytes, _position, value, 0, value.Length);
            _position += value.Length;
        }

        public void Dispose()
        {
        }
    }
}
