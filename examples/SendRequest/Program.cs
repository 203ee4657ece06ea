using System;
using GarneVel;
using GarneVel.RpcCommon;

namespace SendRequest
{
    /// <summary>
    /// SendRequest.exe &lt;endpoint&gt; &lt;request json | -&gt;: "-" reads the request from stdin. Progress replies
    /// are printed as "progress: ..." lines, the reply as the last line. Ctrl+C answers the next progress
    /// report or heartbeat with a cancellation.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SendRequest <endpoint> <request json | ->");
                return 1;
            }

            var cancelled = false;
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                cancelled = true;
            };

            var request = args[1] == "-" ? Console.In.ReadToEnd() : args[1];
            var reply = new RpcClient(args[0]).MakeRequest(
                request,
                progress =>
                {
                    Console.WriteLine("progress: " + progress);
                    return cancelled ? RpcCallbackResult.CancellationPending : RpcCallbackResult.Success;
                },
                () => cancelled ? RpcCallbackResult.CancellationPending : RpcCallbackResult.Success);
            Console.WriteLine(reply);
            return 0;
        }
    }
}
