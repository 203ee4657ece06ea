using System;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.Addin;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VantageMCPServer.Tests
{
    /// <summary>
    /// Drives contract VantageMCP through HandleRequest on the addin the host finds in VantageMCPAddin.dll.
    /// </summary>
    [Collection("service")]
    public class VantageMCPAddinTests
    {
        private static readonly IAddin Addin =
            GarneVel.AddinHost.AddinHost.LoadAddin("VantageMCPAddin", typeof(VantageMCPAddin.Entry.AddinEntry).Assembly.Location);

        private static Response Send(string command, string payload) =>
            Addin.HandleRequest(new Request { Contract = "VantageMCP", Command = command, Payload = payload, CancelEventHandle = new ManualResetEvent(false) }, null);

        public VantageMCPAddinTests(ServiceFixture service)
        {
        }

        [Fact]
        public void AvailableToolsAreTheApplicableToolNamesForTheClientNamed()
        {
            var tools = JArray.Parse(Send("Get-AvailableTools", "tests").Payload).Select(t => (string)t).ToList();

            Assert.Equal("get_keyboard_backlight", tools[0]);
            Assert.Equal("set_keyboard_backlight", tools[1]);
            Assert.Empty(JArray.Parse(Send("Get-AvailableTools", "").Payload));
        }

        /// <summary>
        /// Only an allowed scheme that is registered reaches the shell launch (under Mono the launch itself fails, which
        /// the addin logs and answers as a failed launch); the others are refused before it.
        /// </summary>
        [Fact]
        public void OpenProtocolLaunchesOnlyAnAllowedRegisteredScheme()
        {
            var log = new StringWriter();
            var stderr = Console.Error;
            Console.SetError(log);
            try
            {
                Registry.ClassesRoot.CreateSubKey("elbevo").Dispose();
                Registry.ClassesRoot.CreateSubKey("file").Dispose();
                var registered = Send("Open-Protocol", "elbevo://settings/keyboard");
                var notAllowed = Send("Open-Protocol", "file:///etc/passwd");
                Registry.ClassesRoot.DeleteSubKeyTree("elbevo");
                Registry.ClassesRoot.DeleteSubKeyTree("file");
                var unregistered = Send("Open-Protocol", "elbevo://settings/display");

                Assert.Contains("Failed to open protocol URI: elbevo://settings/keyboard", log.ToString());
                Assert.DoesNotContain("file:///etc/passwd", log.ToString());
                Assert.DoesNotContain("elbevo://settings/display", log.ToString());
                Assert.Equal("Open app failed, the app is not installed.", notAllowed.ErrorDesc);
                Assert.Equal(-1, unregistered.ErrorCode);
                Assert.Equal(-1, registered.ErrorCode);
            }
            finally
            {
                Console.SetError(stderr);
            }
        }
    }
}
