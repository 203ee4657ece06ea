using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using GarneVel.RpcCommon;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.ProcessUtil;

namespace GarneVel.ConfigService.InteractivePipe
{
    /// <summary>
    /// Starts a helper process and reads newline-delimited messages it writes back through an
    /// inheritable anonymous pipe.
    /// </summary>
    public class InteractivePipeServer : IDisposable
    {
        private readonly AnonymousPipeServerStream _stream;
        private readonly StreamReader _streamReader;
        private readonly Thread _thread;
        private readonly Process _process;
        private bool _monitoring;

        public InteractivePipeServer(string clientFileName, string action)
        {
            LogUtil.Logger.Trace("ClientFileName: " + clientFileName + ", Action:" + action);
            _stream = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
            _streamReader = new StreamReader(_stream);
            // The reader thread starts before the child so no output is missed; as a background
            // thread it does not keep the service alive.
            _thread = new Thread(MonitorMessage) { Name = "PipeServerMonitor", IsBackground = true };
            _monitoring = true;
            _thread.Start();
            _process = new Process()
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    FileName = clientFileName,
                    Arguments = action + " " + _stream.GetClientHandleAsString()
                },
                EnableRaisingEvents = true
            };
            _process.Exited += OnProcessOnExited;
            _process.Start();
            // Must run after Start: the server's copy of the client handle must be closed, or
            // ReadLine would never see end of stream once the child exits.
            // Off Windows the child opens the handle through this process (see InteractivePipeClient), so the
            // copy stays until its first message or its exit.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                _stream.DisposeLocalCopyOfClientHandle();
            }
        }

        public event EventHandler<string> MessageArrived;
        public event EventHandler<string> ClientExited;

        public void Dispose()
        {
            // Closing the reader does not end a ReadLine blocked in the reader thread; that ends
            // when the child closes its end of the pipe, at its exit at the latest, so the Join
            // below waits for the child.
            _monitoring = false;
            _streamReader.Dispose();
            _stream.Dispose();
            _process.Exited -= OnProcessOnExited;
            _process.Dispose();
            _thread.Join();
        }

        private void OnMessageArrived(string e)
        {
            try
            {
                MessageArrived?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        private void OnClientExited(string e)
        {
            try
            {
                ClientExited?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        private void MonitorMessage()
        {
            try
            {
                while (_monitoring)
                {
                    string x;
                    // ReadLine returns null at end of stream, then the outer loop keeps reading
                    // until _monitoring is cleared.
                    while (_monitoring && (x = _streamReader.ReadLine()) != null)
                    {
                        _stream.DisposeLocalCopyOfClientHandle();
                        OnMessageArrived(x);
                    }

                    // Off Windows the end of the stream comes once the child has closed its end (this process's copy
                    // is dropped on the first message or at the exit): nothing more can come.
                    _monitoring &= Environment.OSVersion.Platform == PlatformID.Win32NT;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while monitor pipe message :" + ex.Message);
                // A read failure, such as the stream being closed on dispose or exit, is reported
                // to subscribers as a client exit.
                OnClientExited(ex.Message);
            }
        }

        private void OnProcessOnExited(object sender, EventArgs args)
        {
            try
            {
                LogUtil.Logger.Warn("Client process exited.");
                // Closing here ends the reader thread's blocked read when the child exits.
                _stream?.DisposeLocalCopyOfClientHandle();
                // Off Windows the child writes without waiting for each message to be read, and exits: the reader
                // first reads what it left in the pipe, up to the end of the stream.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    _thread.Join();
                }

                _streamReader?.Close();
                _stream?.Close();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while close pipe stream :" + ex.Message);
            }
            finally
            {
                // Raised even if closing failed; subscribers may also get a second exit notice
                // from MonitorMessage.
                OnClientExited("Client process exited.");
            }
        }
    }
}
