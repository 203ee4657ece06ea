using System;
using System.IO;
using System.IO.Pipes;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.ConfigService.InteractivePipe
{
    /// <summary>
    /// Write-only end of an anonymous pipe, opened from the handle string that
    /// InteractivePipeServer passes on the command line.
    /// </summary>
    public class InteractivePipeClient : IDisposable
    {
        private readonly AnonymousPipeClientStream _stream;
        private readonly StreamWriter _streamWriter;
        // Off Windows, the parent's pipe opened through /proc: the pipe stream does not own its descriptor, so this
        // reference keeps a collection from closing it while the client writes.
        private FileStream _parentPipe;

        public InteractivePipeClient(string pipeHandle)
        {
            _stream = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new AnonymousPipeClientStream(PipeDirection.Out, pipeHandle)
                : OpenUnixPipe(pipeHandle);
            _streamWriter = new StreamWriter(_stream) { AutoFlush = true };
        }

        public void WriteMessage(PipeMessage message)
        {
            // Waits until the reader has consumed earlier data, so each message is sent only after
            // the previous one has been read.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                _stream.WaitForPipeDrain();
            }

            // One JSON object per line, because the server reads messages with ReadLine.
            _streamWriter.WriteLine(message.ToJson());
            LogUtil.Logger.Debug()?.Invoke("Message sent: " + message.ToIntentedJson());
        }

        /// <summary>
        /// Mono closes the descriptors above 2 in a child it starts, so a handle the parent passed is reached
        /// through the parent's /proc entry; a descriptor this process has (given by a shell) is used as it is.
        /// A Unix pipe has no drain wait: the server reads what is left in it after this process exits.
        /// </summary>
        private AnonymousPipeClientStream OpenUnixPipe(string pipeHandle)
        {
            // Mono hands a child only its standard handles (0-2); the same number above them is a file of the child's
            // own, so any other handle is the parent's, opened through /proc.
            if (int.TryParse(pipeHandle, out var handle) && handle <= 2)
            {
                return new AnonymousPipeClientStream(PipeDirection.Out, pipeHandle);
            }

            var stat = File.ReadAllText("/proc/self/stat");
            var parent = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1];
            _parentPipe = new FileStream($"/proc/{parent}/fd/{pipeHandle}", FileMode.Open, FileAccess.Write);
            return new AnonymousPipeClientStream(PipeDirection.Out,
                new Microsoft.Win32.SafeHandles.SafePipeHandle(_parentPipe.SafeFileHandle.DangerousGetHandle(), false));
        }

        public void Dispose()
        {
            _streamWriter.Dispose();
            _stream.Dispose();
            _parentPipe?.Dispose();
        }
    }
}
