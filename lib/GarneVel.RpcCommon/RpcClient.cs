using System;
using System.IO;
using System.IO.Pipes;
using GarneVel.RpcCommon;

namespace GarneVel
{
    /// <summary>
    /// Sends one request JSON to an endpoint and waits for the reply, answering the server's progress
    /// reports and heartbeats through the callbacks. When nobody serves the endpoint the reply is an error
    /// response with code 1722 (server unavailable).
    /// </summary>
    public class RpcClient
    {
        public delegate RpcCallbackResult HeartBeatCallBack();

        private const int ConnectTimeoutMilliseconds = 5000;

        private const string Unavailable =
            "{{\"type\":0,\"percentage\":0,\"errorcode\":1722,\"errordesc\":\"The RPC server {0} is unavailable: {1}\"}}";

        private readonly string _endpoint;

        public RpcClient(string endpoint)
        {
            _endpoint = endpoint;
        }

        public string MakeRequest(string request, Func<string, RpcCallbackResult> onProgress = null,
            HeartBeatCallBack onHeartBeat = null)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", _endpoint, PipeDirection.InOut))
                {
                    pipe.Connect(ConnectTimeoutMilliseconds);
                    PipeFrame.Write(pipe, PipeFrame.Request, request);
                    while (PipeFrame.Read(pipe, out var kind, out var text))
                    {
                        switch (kind)
                        {
                            case PipeFrame.Reply:
                                return text;
                            case PipeFrame.Progress:
                                Answer(pipe, onProgress?.Invoke(text) ?? RpcCallbackResult.Success);
                                break;
                            case PipeFrame.HeartBeat:
                                Answer(pipe, onHeartBeat?.Invoke() ?? RpcCallbackResult.Success);
                                break;
                        }
                    }

                    return string.Format(Unavailable, _endpoint, "the connection closed before the reply");
                }
            }
            catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException)
            {
                return string.Format(Unavailable, _endpoint, e.Message.Replace("\"", "'").Replace("\\", "/"));
            }
        }

        private static void Answer(Stream pipe, RpcCallbackResult result)
        {
            PipeFrame.Write(pipe, PipeFrame.CallbackResult, ((int)result).ToString());
        }
    }
}
