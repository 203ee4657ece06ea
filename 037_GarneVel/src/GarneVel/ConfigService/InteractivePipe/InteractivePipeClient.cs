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

        public InteractivePipeClient(string pipeHandle)
        {
            _stream = new AnonymousPipeClientStream(PipeDirection.Out, pipeHandle);
            _streamWriter = new StreamWriter(_stream) { AutoFlush = true };
        }

        public void WriteMessage(PipeMessage message)
        {
            // Waits until the reader has consumed earlier data, so each message is sent only after
            // the previous one has been read.
            _stream.WaitForPipeDrain();
            // One JSON object per line, because the server reads messages with ReadLine.
            _streamWriter.WriteLine(message.ToJson());
            LogUtil.Logger.Debug()?.Invoke("Message sent: " + message.ToIntentedJson());
        }

        public void Dispose()
        {
            _streamWriter.Dispose();
            _stream.Dispose();
        }
    }
}
