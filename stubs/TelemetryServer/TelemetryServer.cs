// Stand-in for the remote telemetry (LUDP) server: takes the packages posted to its address, keeps each one
// that is a LUDP package (a JSON object with app_info, device_info and events) as a file in its folder and
// answers 200; anything else gets 400.
using System;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace TelemetryServer
{
    public class TelemetryServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private int _received;

        /// <summary>
        /// prefix: the address served, such as http://localhost:18950/ludp/.
        /// </summary>
        public TelemetryServer(string prefix, string folder)
        {
            _listener.Prefixes.Add(prefix);
            _folder = folder;
            Directory.CreateDirectory(folder);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: TelemetryServer <prefix, such as http://localhost:18950/ludp/> <folder>");
                return 1;
            }

            new TelemetryServer(args[0], args[1]).Start();
            Console.WriteLine($"serving {args[0]}, packages kept in {args[1]}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    var body = reader.ReadToEnd();
                    var isPackage = context.Request.HttpMethod == "POST" && IsPackage(body);
                    if (isPackage)
                    {
                        var file = Path.Combine(_folder, $"package-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Interlocked.Increment(ref _received)}.json");
                        File.WriteAllText(file, body);
                        Console.WriteLine("received " + file);
                    }

                    context.Response.StatusCode = isPackage ? 200 : 400;
                    context.Response.Close();
                }
            }
        }

        private static bool IsPackage(string body)
        {
            try
            {
                var package = JObject.Parse(body);
                return package["app_info"] is JObject && package["device_info"] is JObject && package["events"] is JArray;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
