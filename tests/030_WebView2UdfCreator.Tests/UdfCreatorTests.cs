using System;
using System.Diagnostics;
using System.IO;
using ServiceTests.Shared;
using Xunit;

namespace WebView2UdfCreator.Tests
{
    /// <summary>
    /// Starts WebView2UdfCreator.exe as WebView2UdfPreheat does (under Mono, on an X display), on the WebView2 runtime
    /// stand-in.
    /// </summary>
    public class UdfCreatorTests : IClassFixture<XvfbDisplay>
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "udf-tests-" + Guid.NewGuid().ToString("N"));

        private static int Run(params string[] folders)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2UdfCreator.exe");
            var args = "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(folders, f => "\"" + f + "\""));
            using (var process = Process.Start(new ProcessStartInfo("mono", args) { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(30000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void CreatesTheUserDataFolderItIsGiven()
        {
            var folder = Path.Combine(Root, "Packages", "A b", "LocalState", "UDF");

            Assert.Equal(0, Run(folder));

            Assert.True(Directory.Exists(folder));
        }

        [Fact]
        public void AFolderThatCanNotBeMadeStopsTheRestQuietly()
        {
            Directory.CreateDirectory(Root);
            var blocked = Path.Combine(Root, "file");
            File.WriteAllText(blocked, "");
            var after = Path.Combine(Root, "after", "UDF");

            Assert.Equal(0, Run(Path.Combine(blocked, "UDF"), after));

            Assert.False(Directory.Exists(after));
        }
    }
}
