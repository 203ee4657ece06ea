// Stand-in for the Blake3 package's Hash: the 32 bytes of a BLAKE3 hash, shown as lowercase hex.
using System.Linq;

namespace Blake3
{
    public struct Hash
    {
        private readonly byte[] _bytes;

        public Hash(byte[] bytes)
        {
            _bytes = bytes;
        }

        public override string ToString()
        {
            return string.Concat(_bytes.Select(b => b.ToString("x2")));
        }
    }
}
