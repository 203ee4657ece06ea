using System.Diagnostics;
using Xunit;

namespace VantageMCPServer.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The README's command: the server first checks that the process that started it is trusted; here nothing is
        /// signed, so it refuses and returns before any MCP traffic.
        /// </summary>
        [Fact]
        public void ServerStartedByAnUntrustedParentReturnsBeforeOpeningStdio()
        {
            var start = new ProcessStartInfo("mono", ServiceFixture.Root + "/012_VantageMCPServer/bin/Debug/VantageMCPServer.exe")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var server = Process.Start(start))
            {
                var stdout = server.StandardOutput.ReadToEnd();
                var stderr = server.StandardError.ReadToEnd();
                Assert.True(server.WaitForExit(30000));

                Assert.True(server.ExitCode == 0, stderr);
                Assert.Equal(string.Empty, stdout);
                Assert.Contains("Parent process is not trusted. Exiting VantageMCPServer.", stderr);
            }
        }
    }
}
