// Stand-in for the Blake3 package's Hasher (served only for .NET 7 and later): BLAKE3 with the default
// 32-byte output, written from the published BLAKE3 specification. Only the members the parts call.
using System;
using System.Collections.Generic;

namespace Blake3
{
    /// <summary>
    /// An incremental BLAKE3 hasher: feed it with <see cref="UpdateWithJoin"/>, read the hash with
    /// <see cref="Finalize"/>.
    /// </summary>
    public sealed class Hasher
    {
        private const int ChunkLength = 1024;
        private const int BlockLength = 64;
        private const uint ChunkStart = 1;
        private const uint ChunkEnd = 2;
        private const uint Parent = 4;
        private const uint Root = 8;

        private static readonly uint[] Iv =
        {
            0x6A09E667, 0xBB67AE85, 0x3C6EF372, 0xA54FF53A, 0x510E527F, 0x9B05688C, 0x1F83D9AB, 0x5BE0CD19,
        };

        private static readonly int[] Permutation = { 2, 6, 3, 10, 7, 0, 4, 13, 1, 11, 12, 5, 9, 14, 15, 8 };

        private readonly Stack<uint[]> _chainingValues = new Stack<uint[]>();
        private readonly byte[] _block = new byte[BlockLength];
        private uint[] _chunkChainingValue = (uint[])Iv.Clone();
        private ulong _chunkCounter;
        private int _blockLength;
        private int _blocksCompressed;

        private Hasher()
        {
        }

        public static Hasher New()
        {
            return new Hasher();
        }

        /// <summary>
        /// Adds data to the hash (the package may hash large inputs on several threads; this one hashes in order).
        /// </summary>
        public void UpdateWithJoin(byte[] data)
        {
            var offset = 0;
            while (offset < data.Length)
            {
                if (ChunkFilled())
                {
                    AddChunkChainingValue(ChunkOutput().ChainingValue(), _chunkCounter + 1);
                    _chunkChainingValue = (uint[])Iv.Clone();
                    _chunkCounter++;
                    _blocksCompressed = 0;
                    _blockLength = 0;
                    Array.Clear(_block, 0, BlockLength);
                }

                if (_blockLength == BlockLength)
                {
                    _chunkChainingValue = Compress(_chunkChainingValue, Words(_block), _chunkCounter, BlockLength, ChunkFlags());
                    _blocksCompressed++;
                    _blockLength = 0;
                    Array.Clear(_block, 0, BlockLength);
                }

                var take = Math.Min(BlockLength - _blockLength, data.Length - offset);
                Buffer.BlockCopy(data, offset, _block, _blockLength, take);
                _blockLength += take;
                offset += take;
            }
        }

        public Hash Finalize()
        {
            var output = ChunkOutput();
            foreach (var left in _chainingValues)
            {
                output = ParentOutput(left, output.ChainingValue());
            }

            var root = Compress(output.InputChainingValue, output.BlockWords, 0, output.BlockLength, output.Flags | Root);
            var bytes = new byte[32];
            for (var i = 0; i < 8; i++)
            {
                BitConverter.GetBytes(root[i]).CopyTo(bytes, i * 4);
            }

            return new Hash(bytes);
        }

        private bool ChunkFilled()
        {
            return _blocksCompressed * BlockLength + _blockLength == ChunkLength;
        }

        private uint ChunkFlags()
        {
            return _blocksCompressed == 0 ? ChunkStart : 0;
        }

        private Output ChunkOutput()
        {
            return new Output(_chunkChainingValue, Words(_block), _chunkCounter, (uint)_blockLength, ChunkFlags() | ChunkEnd);
        }

        /// <summary>
        /// Merges completed subtrees: after chunk n (counted from 1), one merge per trailing zero bit of n.
        /// </summary>
        private void AddChunkChainingValue(uint[] chainingValue, ulong totalChunks)
        {
            while ((totalChunks & 1) == 0)
            {
                chainingValue = ParentOutput(_chainingValues.Pop(), chainingValue).ChainingValue();
                totalChunks >>= 1;
            }

            _chainingValues.Push(chainingValue);
        }

        private static Output ParentOutput(uint[] left, uint[] right)
        {
            var words = new uint[16];
            Array.Copy(left, 0, words, 0, 8);
            Array.Copy(right, 0, words, 8, 8);
            return new Output((uint[])Iv.Clone(), words, 0, BlockLength, Parent);
        }

        private static uint[] Words(byte[] block)
        {
            var words = new uint[16];
            for (var i = 0; i < 16; i++)
            {
                words[i] = BitConverter.ToUInt32(block, i * 4);
            }

            return words;
        }

        private static uint[] Compress(uint[] chainingValue, uint[] blockWords, ulong counter, uint blockLength, uint flags)
        {
            var state = new uint[16];
            Array.Copy(chainingValue, state, 8);
            Array.Copy(Iv, 0, state, 8, 4);
            state[12] = (uint)counter;
            state[13] = (uint)(counter >> 32);
            state[14] = blockLength;
            state[15] = flags;
            var m = (uint[])blockWords.Clone();
            for (var round = 0; round < 7; round++)
            {
                G(state, 0, 4, 8, 12, m[0], m[1]);
                G(state, 1, 5, 9, 13, m[2], m[3]);
                G(state, 2, 6, 10, 14, m[4], m[5]);
                G(state, 3, 7, 11, 15, m[6], m[7]);
                G(state, 0, 5, 10, 15, m[8], m[9]);
                G(state, 1, 6, 11, 12, m[10], m[11]);
                G(state, 2, 7, 8, 13, m[12], m[13]);
                G(state, 3, 4, 9, 14, m[14], m[15]);
                var permuted = new uint[16];
                for (var i = 0; i < 16; i++)
                {
                    permuted[i] = m[Permutation[i]];
                }

                m = permuted;
            }

            for (var i = 0; i < 8; i++)
            {
                state[i] ^= state[i + 8];
                state[i + 8] ^= chainingValue[i];
            }

            return state;
        }

        private static void G(uint[] s, int a, int b, int c, int d, uint x, uint y)
        {
            s[a] = s[a] + s[b] + x;
            s[d] = RotateRight(s[d] ^ s[a], 16);
            s[c] = s[c] + s[d];
            s[b] = RotateRight(s[b] ^ s[c], 12);
            s[a] = s[a] + s[b] + y;
            s[d] = RotateRight(s[d] ^ s[a], 8);
            s[c] = s[c] + s[d];
            s[b] = RotateRight(s[b] ^ s[c], 7);
        }

        private static uint RotateRight(uint value, int count)
        {
            return (value >> count) | (value << (32 - count));
        }

        private sealed class Output
        {
            public Output(uint[] inputChainingValue, uint[] blockWords, ulong counter, uint blockLength, uint flags)
            {
                InputChainingValue = inputChainingValue;
                BlockWords = blockWords;
                Counter = counter;
                BlockLength = blockLength;
                Flags = flags;
            }

            public uint[] InputChainingValue { get; }

            public uint[] BlockWords { get; }

            public ulong Counter { get; }

            public uint BlockLength { get; }

            public uint Flags { get; }

            public uint[] ChainingValue()
            {
                var state = Compress(InputChainingValue, BlockWords, Counter, BlockLength, Flags);
                var value = new uint[8];
                Array.Copy(state, value, 8);
                return value;
            }
        }
    }
}
