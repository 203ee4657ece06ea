using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace GarneVel.RpcCommon
{
    /// <summary>
    /// Serves one endpoint: each connection carries one request, handled on its own thread. While the
    /// handler runs, <see cref="ReportProgress"/> and <see cref="MakeHeartBeat"/> reach that request's caller.
    /// </summary>
    public class RpcServer
    {
        public delegate bool RequestHandler(string request, out string response, uint callerPid);

        /// <summary>
        /// The caller of the request being handled; flows into the tasks and threads the handler starts.
        /// </summary>
        private static readonly AsyncLocal<Stream> CurrentCaller = new AsyncLocal<Stream>();

        private readonly string _endpoint;

        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);

        private RequestHandler _handler;

        private NamedPipeServerStream _listening;

        private Thread _acceptLoop;

        public RpcServer(string endpoint)
        {
            _endpoint = endpoint;
        }

        /// <summary>
        /// Starts listening; false when another live server already holds the endpoint.
        /// </summary>
        public bool Start(RequestHandler handler)
        {
            _handler = handler;
            try
            {
                _listening = CreateInstance();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                if (!RemoveStaleEndpoint())
                {
                    return false;
                }

                _listening = CreateInstance();
            }

            _acceptLoop = new Thread(AcceptLoop) { IsBackground = true, Name = "RpcServer " + _endpoint };
            _acceptLoop.Start();
            return true;
        }

        public void Stop()
        {
            _stopped.Set();
            try
            {
                _listening?.Dispose();
            }
            catch (Exception)
            {
                // Already closed.
            }

            // The callers still being served keep the endpoint's socket open, and the accept loop still waiting on it
            // would take the next caller, even one of a server started on the endpoint after this one: wake it with a
            // connection of its own and wait until it has gone. When the wake finds nobody listening, the loop's socket
            // is closed (Mono may leave the loop waiting on it for good) and it takes no caller any more.
            if (_acceptLoop == null || _acceptLoop.Join(100))
            {
                return;
            }

            try
            {
                using (var wake = new NamedPipeClientStream(".", _endpoint, PipeDirection.InOut))
                {
                    wake.Connect(1000);
                }
            }
            catch (Exception)
            {
                return;
            }

            // Taken at once when the loop's socket is the one that answered.
            _acceptLoop.Join(5000);
        }

        /// <summary>
        /// Sends a progress text to the caller of the request being handled on this thread and returns its answer.
        /// </summary>
        public static RpcCallbackResult ReportProgress(string progress)
        {
            return Callback(PipeFrame.Progress, progress);
        }

        /// <summary>
        /// Asks the caller of the request being handled on this thread whether it still waits.
        /// </summary>
        public static RpcCallbackResult MakeHeartBeat()
        {
            return Callback(PipeFrame.HeartBeat, string.Empty);
        }

        private static RpcCallbackResult Callback(byte kind, string text)
        {
            var caller = CurrentCaller.Value;
            if (caller == null)
            {
                return RpcCallbackResult.RpcListenCanceled;
            }

            try
            {
                lock (caller)
                {
                    PipeFrame.Write(caller, kind, text);
                    if (PipeFrame.Read(caller, out var answerKind, out var answer) && answerKind == PipeFrame.CallbackResult
                        && int.TryParse(answer, out var result))
                    {
                        return (RpcCallbackResult)result;
                    }
                }
            }
            catch (IOException)
            {
                // The caller went away.
            }
            catch (ObjectDisposedException)
            {
                // The caller went away.
            }

            return RpcCallbackResult.RpcListenCanceled;
        }

        private NamedPipeServerStream CreateInstance()
        {
            return new NamedPipeServerStream(_endpoint, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.None);
        }

        /// <summary>
        /// A server that died leaves its endpoint behind; it is stale when nobody answers on it.
        /// </summary>
        private bool RemoveStaleEndpoint()
        {
            try
            {
                using (var probe = new NamedPipeClientStream(".", _endpoint, PipeDirection.InOut))
                {
                    probe.Connect(200);
                    return false;
                }
            }
            catch (Exception)
            {
                var path = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _endpoint);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                return true;
            }
        }

        private void AcceptLoop()
        {
            while (!_stopped.WaitOne(0))
            {
                var pipe = _listening;
                try
                {
                    pipe.WaitForConnection();
                    if (_stopped.WaitOne(0))
                    {
                        // A caller that came as Stop came, or Stop's own wake: still _listening, disposed below.
                        break;
                    }

                    _listening = CreateInstance();
                }
                catch (Exception)
                {
                    if (_stopped.WaitOne(0))
                    {
                        return;
                    }

                    continue;
                }

                new Thread(() => Serve(pipe)) { IsBackground = true }.Start();
            }

            // A listener made as Stop came would take callers that nobody serves.
            _listening?.Dispose();
        }

        private void Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    var callerPid = PipeFrame.GetClientProcessId(pipe);
                    if (!PipeFrame.Read(pipe, out var kind, out var request) || kind != PipeFrame.Request)
                    {
                        return;
                    }

                    CurrentCaller.Value = pipe;
                    _handler(request, out var response, callerPid);
                    lock (pipe)
                    {
                        PipeFrame.Write(pipe, PipeFrame.Reply, response);
                    }
                }
                catch (IOException)
                {
                    // The caller went away before the reply.
                }
            }
        }
    }
}
