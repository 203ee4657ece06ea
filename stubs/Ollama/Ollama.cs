// Stand-in for the local LLM runtime Ollama (an outside program that 013 ValdeRel downloads, installs and drives), in
// two roles chosen by its file name. As OllamaSetup.exe it is the runtime's setup: it copies itself as ollama.exe into
// %LOCALAPPDATA%\Programs\Ollama and writes the setup's uninstall key under HKCU (InstallLocation, DisplayVersion).
// As ollama.exe it is the runtime's command line over its models folder ($OLLAMA_MODELS, else ~/.ollama/models, laid
// out as the runtime's: manifests/registry.ollama.ai/library/<model>/<tag>, blobs/sha256-<digest>): pull (the tags of
// the library below; a blob holds no weights, only bytes made from the model's name; its lines, progress and error
// alike, go to stderr, as the runtime writes them), rm, run (a session that holds the model until `stop`, "/bye" or
// the end of its input; it gives no chat replies), stop, --version.
// There is no server: each command works on the folder itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Ollama
{
    public static class Program
    {
        private const string Version = "0.5.7";

        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{44E83376-CE68-45EB-8FC1-393500EB558C}_is1";

        /// <summary>The models the registry offers, by name and tag.</summary>
        private static readonly Dictionary<string, string[]> Library = new Dictionary<string, string[]>
        {
            ["deepseek-r1"] = new[] { "latest", "1.5b", "7b", "8b", "14b", "32b", "70b", "671b" },
        };

        private static string Models => Environment.GetEnvironmentVariable("OLLAMA_MODELS")
            ?? Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ollama", "models");

        public static int Main(string[] args)
        {
            var self = Assembly.GetEntryAssembly().Location;
            if (!Path.GetFileName(self).Equals("ollama.exe", StringComparison.OrdinalIgnoreCase))
            {
                return Setup(self);
            }

            var name = args.Length > 1 ? (args[1].Contains(":") ? args[1] : args[1] + ":latest") : null;
            switch (args.FirstOrDefault())
            {
                case "--version":
                    Console.WriteLine("ollama version is " + Version);
                    return 0;
                case "pull" when name != null:
                    return Pull(name);
                case "rm" when name != null:
                    return Remove(name);
                case "run" when name != null:
                    return Run(name);
                case "stop" when name != null:
                    return Stop(name);
                default:
                    Console.Error.WriteLine("Usage: ollama pull|run|stop|rm <model> | --version");
                    return 1;
            }
        }

        private static int Setup(string self)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama");
            Directory.CreateDirectory(folder);
            File.Copy(self, Path.Combine(folder, "ollama.exe"), true);
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "Ollama version " + Version);
                key.SetValue("DisplayVersion", Version);
                key.SetValue("InstallLocation", folder + Path.DirectorySeparatorChar);
            }

            return 0;
        }

        private static string Manifest(string name) =>
            Path.Combine(Models, "manifests", "registry.ollama.ai", "library", name.Split(':')[0], name.Split(':')[1]);

        private static string Blob(string manifest) =>
            Path.Combine(Models, "blobs", "sha256-" + Regex.Match(File.ReadAllText(manifest), "sha256:([0-9a-f]+)").Groups[1].Value);

        private static string Running(string name) => Path.Combine(Models, ".running", name.Replace(':', '_'));

        private static int Pull(string name)
        {
            Console.Error.WriteLine("pulling manifest");
            if (!Library.TryGetValue(name.Split(':')[0], out var tags) || !tags.Contains(name.Split(':')[1]))
            {
                Console.Error.WriteLine("Error: pull model manifest: file does not exist");
                return 1;
            }

            var content = Enumerable.Range(0, 1 << 16).Select(i => (byte)name[i % name.Length]).ToArray();
            string digest;
            using (var sha = SHA256.Create())
            {
                digest = string.Concat(sha.ComputeHash(content).Select(b => b.ToString("x2")));
            }

            var blob = Path.Combine(Models, "blobs", "sha256-" + digest);
            Directory.CreateDirectory(Path.GetDirectoryName(blob));
            using (var file = File.Create(blob))
            {
                for (var part = 1; part <= 16; part++)
                {
                    file.Write(content, (part - 1) * 4096, 4096);
                    Console.Error.WriteLine($"pulling {digest.Substring(0, 12)}... {part * 100 / 16}%");
                    Thread.Sleep(50);
                }
            }

            Console.Error.WriteLine("writing manifest");
            var manifest = Manifest(name);
            Directory.CreateDirectory(Path.GetDirectoryName(manifest));
            File.WriteAllText(manifest, $"{{\"schemaVersion\":2,\"layers\":[{{\"mediaType\":\"application/vnd.ollama.image.model\",\"digest\":\"sha256:{digest}\",\"size\":{content.Length}}}]}}");
            Console.Error.WriteLine("success");
            return 0;
        }

        private static int Remove(string name)
        {
            var manifest = Manifest(name);
            if (!File.Exists(manifest))
            {
                Console.Error.WriteLine($"Error: model '{name}' not found");
                return 1;
            }

            File.Delete(Blob(manifest));
            File.Delete(manifest);
            Console.WriteLine($"deleted '{name}'");
            return 0;
        }

        private static int Run(string name)
        {
            if (!File.Exists(Manifest(name)))
            {
                Console.Error.WriteLine($"Error: model '{name}' not found, try pulling it first");
                return 1;
            }

            var running = Running(name);
            Directory.CreateDirectory(Path.GetDirectoryName(running));
            File.WriteAllText(running, Process.GetCurrentProcess().Id.ToString());
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null && line != "/bye")
                {
                }

                File.Delete(running);
            }) { IsBackground = true }.Start();
            while (File.Exists(running))
            {
                Thread.Sleep(200);
            }

            return 0;
        }

        private static int Stop(string name)
        {
            var running = Running(name);
            if (!File.Exists(running))
            {
                Console.Error.WriteLine($"Error: model '{name}' is not running");
                return 1;
            }

            File.Delete(running);
            return 0;
        }
    }
}
