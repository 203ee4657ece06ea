using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;

namespace GarneVel.RpcCommon
{
    /// <summary>
    /// The wire format: each message is one kind byte, a 4-byte little-endian length and UTF-8 text.
    /// </summary>
    internal static class PipeFrame
    {
        public const byte Request = (byte)'Q';
        public const byte Progress = (byte)'P';
        public const byte HeartBeat = (byte)'H';
        public const byte Reply = (byte)'R';
        public const byte CallbackResult = (byte)'C';

        public static void Write(Stream stream, byte kind, string text)
        {
            var body = Encoding.UTF8.GetBytes(text ?? string.Empty);
            var frame = new byte[5 + body.Length];
            frame[0] = kind;
            BitConverter.GetBytes(body.Length).CopyTo(frame, 1);
            body.CopyTo(frame, 5);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        /// <summary>
        /// Returns false when the other side has closed the pipe.
        /// </summary>
        public static bool Read(Stream stream, out byte kind, out string text)
        {
            kind = 0;
            text = null;
            var header = new byte[5];
            if (!ReadExactly(stream, header))
            {
                return false;
            }

            var body = new byte[BitConverter.ToInt32(header, 1)];
            if (!ReadExactly(stream, body))
            {
                return false;
            }

            kind = header[0];
            text = Encoding.UTF8.GetString(body);
            return true;
        }

        /// <summary>
        /// The process id of the client connected to a server pipe (SO_PEERCRED on Unix, where the pipe is a socket).
        /// </summary>
        public static uint GetClientProcessId(NamedPipeServerStream pipe)
        {
            var handle = pipe.SafePipeHandle.DangerousGetHandle();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return GetNamedPipeClientProcessId(handle, out var pid) ? pid : 0;
            }

            var credentials = new UnixCredentials();
            var length = Marshal.SizeOf(typeof(UnixCredentials));
            return getsockopt(handle.ToInt32(), SolSocket, SoPeerCred, ref credentials, ref length) == 0 ? (uint)credentials.Pid : 0;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                {
                    return false;
                }

                offset += read;
            }

            return true;
        }

        private const int SolSocket = 1;

        private const int SoPeerCred = 17;

        [StructLayout(LayoutKind.Sequential)]
        private struct UnixCredentials
        {
            public int Pid;
            public int Uid;
            public int Gid;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int getsockopt(int socket, int level, int option, ref UnixCredentials value, ref int length);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);
    }
}
