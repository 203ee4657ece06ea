// Stand-in for the remote config and packages server: serves the files of its folder under its address (the cloud
// config <arch>.xml under config/, the addin and service packages under packages/), with an ETag (the content's
// SHA-256) so an unchanged file answers 304 to If-None-Match; 404 for what the folder lacks.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace ConfigServer
{
    public class ConfigServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefix;
        private readonly string _folder;

        /// <summary>
        /// prefix: the address served, such as http://127.0.0.1:8731/.
        /// </summary>
        public ConfigServer(string prefix, string folder)
        {
            _prefix = prefix;
            _listener.Prefixes.Add(prefix);
            _folder = Path.GetFullPath(folder);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: ConfigServer <prefix, such as http://127.0.0.1:8731/> <folder>");
                return 1;
            }

            new ConfigServer(args[0], args[1]).Start();
            Console.WriteLine($"serving {args[1]} at {args[0]}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        Serve(_listener.GetContext());
                    }
                    catch (Exception)
                    {
                        // Stopped, or the client went away.
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            using (var response = context.Response)
            {
                var relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring(new Uri(_prefix).AbsolutePath.Length));
                var file = Path.GetFullPath(Path.Combine(_folder, relative));
                if (!file.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
                {
                    response.StatusCode = 404;
                    Console.WriteLine($"{context.Request.HttpMethod} {relative}: 404");
                    return;
                }

                var content = File.ReadAllBytes(file);
                string etag;
                using (var sha = SHA256.Create())
                {
                    etag = "\"" + string.Concat(sha.ComputeHash(content).Select(b => b.ToString("x2"))) + "\"";
                }

                response.Headers["ETag"] = etag;
                if (context.Request.Headers["If-None-Match"] == etag)
                {
                    response.StatusCode = 304;
                }
                else
                {
                    response.ContentLength64 = content.Length;
                    if (context.Request.HttpMethod != "HEAD")
                    {
                        response.OutputStream.Write(content, 0, content.Length);
                    }
                }

                Console.WriteLine($"{context.Request.HttpMethod} {relative}: {response.StatusCode}");
            }
        }
    }
}
