using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using QUAVAREN.WMD.Models;
using QUAVAREN.WMD.prisrv;
using QUAVAREN.WMD.SRV.prisrv;
using Xunit;

namespace QUAVAREN.WMD.Tests
{
    /// <summary>Per-process priority: PriorityManager (behind its signature check) and the helper QUAVAREN.WMD.PriImpt.exe.</summary>
    public class PriorityTests
    {
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        private static string RunHelper(string command, out int exitCode, string appsFolder = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "QUAVAREN.WMD.PriImpt.exe") + "\" \"" + command + "\"")
            {
                WorkingDirectory = Dir, RedirectStandardOutput = true, UseShellExecute = false
            };
            if (appsFolder != null)
            {
                start.EnvironmentVariables["SHELL_APPS_FOLDER"] = appsFolder;
            }
            using (var helper = Process.Start(start))
            {
                string output = helper.StandardOutput.ReadToEnd();
                helper.WaitForExit();
                exitCode = helper.ExitCode;
                return output.TrimStart('\uFEFF');
            }
        }

        [Fact]
        public void PriorityManagerRunsNoHelperUnlessItsSignatureVerifies()
        {
            var manager = PriorityManager.GetInstace();
            manager.Start();
            manager.SetPriority(new ProcessInfo { ProcessName = "firefox" }, 2, 0);
            Assert.Null(manager.DoPolicy());
            Assert.Equal(0, manager.GetPriority("firefox"));
        }

        [Fact]
        public void PolicyCommandsRunOnlyWhileTheShellRuns()
        {
            Assert.Equal("0::notepad:-1;2::calc:-1;", RunHelper("0:notepad,38,4||2:calc||", out int refused));
            Assert.NotEqual(0, refused);
            Assert.Equal("failed to parse command", RunHelper("x", out int unparsed));
            Assert.NotEqual(0, unparsed);

            string shell = Path.Combine(Path.GetTempPath(), "GarneVel");
            File.Copy("/bin/sleep", shell, true);
            using (var garneVel = Process.Start(shell, "30"))
            {
                try
                {
                    System.Threading.Thread.Sleep(300);
                    Assert.Equal("0::notepad.exe:0;2::calc:0;", RunHelper("0:notepad.exe,38,4||2:calc||", out int applied));
                    Assert.Equal(0, applied);
                    Assert.Equal("0::notepad:-1;", RunHelper("0:notepad,high,4||", out _));
                }
                finally
                {
                    garneVel.Kill();
                }
            }
        }

        [Fact]
        public void AFinishedPriorityTaskReportsHowItEnded()
        {
            using (var scheduler = new PriorityTaskScheduler())
            {
                string done = scheduler.AddTaskAsync(new PriorityTask(t => { })).GetAwaiter().GetResult();
                string failed = scheduler.AddTaskAsync(new PriorityTask(t => throw new InvalidOperationException())).GetAwaiter().GetResult();
                Assert.True(System.Threading.SpinWait.SpinUntil(() => !scheduler.IsRunning, 5000));
                Assert.Equal(TaskStatus.Completed, scheduler.GetTaskStatusAsync(done).GetAwaiter().GetResult());
                Assert.Equal(TaskStatus.Faulted, scheduler.GetTaskStatusAsync(failed).GetAwaiter().GetResult());
            }
        }

        [Fact]
        public void ListsPackagedAppsOfTheAppsFolderAndStartMenuShortcuts()
        {
            string apps = Path.Combine(Path.GetTempPath(), "quavaren-apps-" + Guid.NewGuid().ToString("N"));
            string package = Path.Combine(apps, "Contoso.Player");
            Directory.CreateDirectory(Path.Combine(package, "Assets"));
            File.WriteAllBytes(Path.Combine(package, "Assets", "Logo.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            File.WriteAllText(Path.Combine(package, "AppxManifest.xml"), "<Package xmlns='http://schemas.microsoft.com/appx/manifest/foundation/windows10'>"
                + "<Identity Name='Contoso.Player' Publisher='CN=Contoso' Version='1.0.0.0'/><Properties><DisplayName>Contoso Player</DisplayName></Properties>"
                + "<Applications><Application Id='App' Executable='ContosoPlayer.exe'><VisualElements Square44x44Logo='Assets/Logo.png'/></Application></Applications></Package>");
            string packages = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Roaming", "Microsoft", "Windows",
                "Start Menu", "Programs", "QuavarenTest");
            Directory.CreateDirectory(startMenu);
            File.WriteAllBytes(Path.Combine(startMenu, "Media Tool.lnk"), Shortcut(@"C:\Program Files\Media\mediatool.exe"));
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(packages + @"\Contoso.Player_1.0.0.0_x64__test"))
            {
                key.SetValue("PackageRootFolder", package);
                key.Flush();
            }
            try
            {
                var list = JArray.Parse(RunHelper("6:", out int exitCode, apps));
                Assert.Equal(0, exitCode);
                var player = (JObject)Assert.Single(list, a => (string)a["DisplayName"] == "Contoso Player");
                Assert.Equal(new object[] { "ContosoPlayer", true, Path.Combine(package, "Assets", "Logo.png") },
                    new object[] { (string)player["ProcessName"], (bool)player["IsUWP"], (string)player["IconPath"] });
                Assert.Equal("mediatool", (string)Assert.Single(list, a => (string)a["DisplayName"] == "Media Tool")["ProcessName"]);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(packages + @"\Contoso.Player_1.0.0.0_x64__test");
                Directory.Delete(startMenu, true);
                Directory.Delete(apps, true);
            }
        }

        /// <summary>A shell link (MS-SHLLINK) whose target is given as its relative path, in Unicode.</summary>
        private static byte[] Shortcut(string target)
        {
            var bytes = new byte[76];
            BitConverter.GetBytes(0x4C).CopyTo(bytes, 0);
            new Guid("00021401-0000-0000-C000-000000000046").ToByteArray().CopyTo(bytes, 4);
            BitConverter.GetBytes(0x88).CopyTo(bytes, 20);
            var link = new MemoryStream();
            link.Write(bytes, 0, bytes.Length);
            link.Write(BitConverter.GetBytes((ushort)target.Length), 0, 2);
            byte[] text = Encoding.Unicode.GetBytes(target);
            link.Write(text, 0, text.Length);
            return link.ToArray();
        }
    }
}
