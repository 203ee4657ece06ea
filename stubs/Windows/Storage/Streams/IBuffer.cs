// Stand-in for WinRT Windows.Storage.Streams buffers: a buffer of bytes, written by DataWriter and read by DataReader.
namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        public ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }

        public uint Length => (uint)Bytes.Length;
    }
}
