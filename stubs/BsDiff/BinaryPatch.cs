// Stand-in for the BsDiff package (not served here): applies a patch in the BSDIFF40 format (a header, then
// bzip2-compressed control, diff and extra blocks), with the call the update agent makes.
using System;
using System.IO;
using ICSharpCode.SharpZipLib.BZip2;

namespace BsDiff
{
    public static class BinaryPatch
    {
        private const long HeaderSize = 32;

        /// <summary>
        /// Writes to output the file the patch makes of input; openPatchStream opens the patch afresh for each block.
        /// </summary>
        public static void Apply(Stream input, Func<Stream> openPatchStream, Stream output)
        {
            long controlLength, diffLength, newSize;
            using (var patch = openPatchStream())
            {
                var header = new byte[HeaderSize];
                ReadExactly(patch, header, 0, header.Length);
                if (ReadInt64(header, 0) != 0x3034464649445342)
                {
                    throw new InvalidOperationException("Corrupt patch: not BSDIFF40.");
                }

                controlLength = ReadInt64(header, 8);
                diffLength = ReadInt64(header, 16);
                newSize = ReadInt64(header, 24);
            }

            using (var control = Block(openPatchStream, HeaderSize))
            using (var diff = Block(openPatchStream, HeaderSize + controlLength))
            using (var extra = Block(openPatchStream, HeaderSize + controlLength + diffLength))
            {
                var oldData = new byte[input.Length];
                input.Position = 0;
                ReadExactly(input, oldData, 0, oldData.Length);
                long oldPosition = 0, newPosition = 0;
                var triple = new byte[24];
                while (newPosition < newSize)
                {
                    ReadExactly(control, triple, 0, 24);
                    var addLength = ReadInt64(triple, 0);
                    var copyLength = ReadInt64(triple, 8);
                    var seek = ReadInt64(triple, 16);
                    if (addLength < 0 || copyLength < 0 || newPosition + addLength + copyLength > newSize)
                    {
                        throw new InvalidOperationException("Corrupt patch: block past the new size.");
                    }

                    var bytes = new byte[addLength];
                    ReadExactly(diff, bytes, 0, bytes.Length);
                    for (var i = 0; i < addLength; i++)
                    {
                        var old = oldPosition + i;
                        if (old >= 0 && old < oldData.Length)
                        {
                            bytes[i] += oldData[old];
                        }
                    }

                    output.Write(bytes, 0, bytes.Length);
                    bytes = new byte[copyLength];
                    ReadExactly(extra, bytes, 0, bytes.Length);
                    output.Write(bytes, 0, bytes.Length);
                    newPosition += addLength + copyLength;
                    oldPosition += addLength + seek;
                }
            }
        }

        private static Stream Block(Func<Stream> openPatchStream, long offset)
        {
            var patch = openPatchStream();
            patch.Position = offset;
            return new BZip2InputStream(patch);
        }

        /// <summary>
        /// bsdiff's sign-and-magnitude 64-bit integers.
        /// </summary>
        private static long ReadInt64(byte[] buffer, int offset)
        {
            long value = buffer[offset + 7] & 0x7F;
            for (var i = 6; i >= 0; i--)
            {
                value = value * 256 + buffer[offset + i];
            }

            return (buffer[offset + 7] & 0x80) != 0 ? -value : value;
        }

        private static void ReadExactly(Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var read = stream.Read(buffer, offset, count);
                if (read <= 0)
                {
                    throw new EndOfStreamException("Corrupt patch: truncated.");
                }

                offset += read;
                count -= read;
            }
        }
    }
}
