using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using ConfigServiceAgent.OTA.Updater;
using GarneVel.ConfigService.ConfigService;
using GarneVel.ConfigService.InteractivePipe;
using GarneVel.Net.Pqc;
using GarneVel.Utilities.CVHelper;
using GarneVel.Utilities.CVHelper.Validation;
using ICSharpCode.SharpZipLib.BZip2;
using Xunit;

namespace ServiceParts.Tests
{
    /// <summary>
    /// The config agent (041) over the service's pipe (037), the config service, the trust helpers (035), PQC HTTP (034).
    /// </summary>
    public class ConfigPartsTests
    {
        private static readonly string Agent = Path.Combine(ServiceTestEnvironment.BinFolder, "ConfigServiceAgent.exe");

        public ConfigPartsTests()
        {
            ServiceTestEnvironment.Init();
        }

        private static List<PipeMessage> RunAgent(string verb)
        {
            var messages = new BlockingCollection<PipeMessage>();
            var exited = new ManualResetEvent(false);
            using (var server = new InteractivePipeServer(Agent, verb))
            {
                server.MessageArrived += (s, m) => messages.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<PipeMessage>(m));
                server.ClientExited += (s, e) => exited.Set();
                var received = new List<PipeMessage>();
                while (received.LastOrDefault()?.Fin == null && messages.TryTake(out var message, TimeSpan.FromSeconds(90)))
                {
                    received.Add(message);
                }

                return received;
            }
        }

        [Fact]
        public void AgentInitSendsTheCloudConfigAndFinOverThePipe()
        {
            var messages = RunAgent("/init");

            Assert.NotNull(messages.First().CloudConfig);
            Assert.Equal("FIN", messages.Last().Fin);
        }

        [Fact]
        public void AgentUpdateAsksTheConfigServerAndEndsWithFin()
        {
            using (ServiceTestEnvironment.ServeEndpointBehindTrust())
            {
                AgentUpdate();
            }
        }

        private static void AgentUpdate()
        {
            var folder = Path.Combine(ServiceTestEnvironment.ProgramData, "server");
            var arch = Evritra.VantageService.Utilities.DeviceInformation.Device.Processor.ProcessorArchitecture;
            Directory.CreateDirectory(Path.Combine(folder, "config"));
            File.WriteAllText(Path.Combine(folder, "config", arch + ".xml"), "<VantageConfig genTime=\"2030-01-01 00:00:00\" />");
            var server = new ConfigServer.ConfigServer("http://127.0.0.1:8731/", folder);
            server.Start();
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                var messages = RunAgent("/update");

                Assert.NotNull(messages.First().CloudConfig);
                Assert.Contains(messages, m => m.ApplicableAddins != null && m.ApplicableAddins.Contains("ThinkKeyboardAddin"));
                Assert.Equal("FIN", messages.Last().Fin);
                // The online path was taken: the config was asked for (and refused, being unsigned).
                Assert.Contains($"GET config/{arch}.xml: 200", output.ToString());
            }
            finally
            {
                Console.SetOut(console);
                server.Stop();
            }
        }

        [Fact]
        public void ConfigServiceOnACleanMachineGivesTheBuiltInApplicableAddins()
        {
            using (var service = new VantageConfigService())
            {
                Assert.Equal(new[] { "ThinkKeyboardAddin" }, service.GetApplicableAddins());
            }
        }

        [Fact]
        public void ConfigServiceRefusesACachedConfigThatFailsTheTrustCheck()
        {
            var cacheFile = Path.Combine(Evritra.VantageService.Utilities.VantageConfigUtil.ConfigurationRoot, "SystemData", "ConfigService", "ConfigCache.json");
            Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
            File.WriteAllText(cacheFile, Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                Cache = "<VantageConfig genTime=\"2030-01-01 00:00:00\"><SupportedApps><App>Other</App></SupportedApps>" +
                    "<Components><Component name=\"OtherAddin\" version=\"1.0.0.0\" percent=\"100\" /></Components></VantageConfig>",
            }));
            try
            {
                using (var service = new VantageConfigService())
                {
                    Assert.Equal(new[] { "ThinkKeyboardAddin" }, service.GetApplicableAddins());
                }
            }
            finally
            {
                File.Delete(cacheFile);
            }
        }

        [Fact]
        public void FileHashesAreSha256AndBlake3()
        {
            var file = Path.Combine(ServiceTestEnvironment.ProgramData, "abc.txt");
            File.WriteAllText(file, "abc");

            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", CvHelper.GetFileHash(file));
            Assert.True(CvHelper.CheckFileSumBlake3(new[] { file }, "6437b3ac38465133ffb63b75273a8db548c558465d79db03fd359c6cd5bd9d85"));
            Assert.False(CvHelper.CheckFileSumBlake3(new[] { file }, "af1349b9f5f9a1a6a0404dea36dcc9499bcb25c9adc112b7cc9a93cae41f3262"));
        }

        [Fact]
        public void PackageFilesAreLockedBehindTheSignatureCheckAndAMissingOneIsRefused()
        {
            var package = Path.Combine(ServiceTestEnvironment.ProgramData, "package", "1.0.0.0");
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "PackageMetaData.xml"),
                "<PackageMetadata><Assemblies><Assembly Name=\"a.dll\" /><Assembly Name=\"b.dll\" /></Assemblies></PackageMetadata>");
            File.WriteAllText(Path.Combine(package, "a.dll"), "a");

            // Unsigned metadata is refused; past the signature check a file it names must be there.
            Assert.False(PackageValidator.ValidatePackage(package));
            Assert.Throws<FileNotFoundException>(() => PackageValidator.ValidatePackageFolder(package, true));

            File.WriteAllText(Path.Combine(package, "b.dll"), "b");
            PackageValidator.ValidatePackageFolder(package, true);
            PackageValidator.ReleasePackage(package);
        }

        [Fact]
        public void AnUnpackedPatchCabRebuildsTheNewFilesAndTheUnsignedPackageIsStillRefused()
        {
            // Behind the cab's signature check (ExtractCab): a delta cab unpacked, bsdiff patches of the agent's own files.
            var current = Path.Combine(ServiceTestEnvironment.ProgramData, "agent", "1.0.0.0");
            var patched = Path.Combine(ServiceTestEnvironment.ProgramData, "agent", "1.1.0.0");
            Directory.CreateDirectory(current);
            Directory.CreateDirectory(patched);
            var newFiles = new Dictionary<string, byte[]>();
            foreach (var name in new[] { "ConfigServiceAgent.exe", "ConfigServiceAgent.exe.config" })
            {
                var old = File.ReadAllBytes(Path.Combine(ServiceTestEnvironment.BinFolder, name));
                File.WriteAllBytes(Path.Combine(current, name), old);
                newFiles[name] = old.Concat(Encoding.UTF8.GetBytes("<!-- 1.1.0.0 -->")).ToArray();
                File.WriteAllBytes(Path.Combine(patched, name), BsDiff(old, newFiles[name]));
            }

            File.WriteAllText(Path.Combine(patched, "PackageMetaData.xml"),
                "<PackageMetadata><Assemblies><Assembly Name=\"ConfigServiceAgent.exe\" /></Assemblies></PackageMetadata>");

            Assert.True(BinaryPatchHelper.Apply(current, patched));
            Assert.All(newFiles, file => Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(patched, file.Key))));
            Assert.False(PackageValidator.ValidatePackage(patched));
        }

        /// <summary>A BSDIFF40 patch in one step: the new file's bytes less the old's, then the bytes past the old's end.</summary>
        private static byte[] BsDiff(byte[] old, byte[] @new)
        {
            var blocks = new[]
            {
                BitConverter.GetBytes((long)old.Length).Concat(BitConverter.GetBytes((long)(@new.Length - old.Length))).Concat(new byte[8]),
                @new.Take(old.Length).Select((b, i) => (byte)(b - old[i])), @new.Skip(old.Length),
            }.Select(block =>
            {
                var bzip2 = new MemoryStream();
                using (var stream = new BZip2OutputStream(bzip2))
                {
                    stream.Write(block.ToArray(), 0, block.Count());
                }

                return bzip2.ToArray();
            }).ToArray();
            return Encoding.ASCII.GetBytes("BSDIFF40").Concat(BitConverter.GetBytes((long)blocks[0].Length))
                .Concat(BitConverter.GetBytes((long)blocks[1].Length)).Concat(BitConverter.GetBytes((long)@new.Length))
                .Concat(blocks.SelectMany(b => b)).ToArray();
        }

        [Fact]
        public void AnUnsignedCallerIsNotTrusted()
        {
            using (var caller = Process.Start(new ProcessStartInfo("sleep", "10") { UseShellExecute = false }))
            {
                Assert.False(ProcTrustedStatusHelper.IsTrusted((uint)caller.Id, out _));
                caller.Kill();
            }
        }

        [Fact]
        public void TheNetworkCheckEndsWhenTheServerNeverAnswers()
        {
            // Connections are taken into the backlog and never answered.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 18734);
            listener.Start();
            try
            {
                var checking = System.Threading.Tasks.Task.Run(() => GarneVel.ConfigService.HttpHelper.IsNetworkConnected("http://127.0.0.1:18734/config/"));

                Assert.True(checking.Wait(TimeSpan.FromSeconds(60)));
                Assert.False(checking.Result);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void PqcHttpClientGetsFromALocalServer()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18733/");
            listener.Start();
            var serving = System.Threading.Tasks.Task.Run(() =>
            {
                var context = listener.GetContext();
                var body = Encoding.UTF8.GetBytes("hello " + context.Request.Url.AbsolutePath);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            try
            {
                using (var client = PqcHttpClient.Create())
                {
                    Assert.Equal("hello /greeting", client.GetStringAsync("http://127.0.0.1:18733/greeting").GetAwaiter().GetResult());
                }

                serving.Wait(TimeSpan.FromSeconds(10));
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void PqcWebRequestThrowsTheServersErrorStatus()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18735/");
            listener.Start();
            var serving = System.Threading.Tasks.Task.Run(() =>
            {
                var context = listener.GetContext();
                context.Response.StatusCode = 404;
                context.Response.Close();
            });
            try
            {
                var request = new PqcWebRequest(new Uri("http://127.0.0.1:18735/missing")) { Proxy = null };
                var error = Assert.Throws<WebException>(() => request.GetResponse());
                Assert.Equal(WebExceptionStatus.ProtocolError, error.Status);
                serving.Wait(TimeSpan.FromSeconds(10));
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void PqcWebRequestSendsItsCredentialsToAServerThatAsksForThem()
        {
            var listener = new HttpListener { AuthenticationSchemes = AuthenticationSchemes.Basic };
            listener.Prefixes.Add("http://127.0.0.1:18734/");
            listener.Start();
            var serving = System.Threading.Tasks.Task.Run(() =>
            {
                var context = listener.GetContext();
                var identity = (HttpListenerBasicIdentity)context.User.Identity;
                var body = Encoding.UTF8.GetBytes(identity.Name + ":" + identity.Password);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            try
            {
                var request = new PqcWebRequest(new Uri("http://127.0.0.1:18734/private")) { Proxy = null, Credentials = new NetworkCredential("agent", "s3cret") };
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    Assert.Equal("agent:s3cret", reader.ReadToEnd());
                }

                serving.Wait(TimeSpan.FromSeconds(10));
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
