using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using QUAVAREN.WMD.ProcCat;
using QUAVAREN.WMD.ProcCat.Models;
using Xunit;

namespace QUAVAREN.WMD.Tests
{
    /// <summary>ClassifyProcesses over the shipped tzz database and classifiers.json.</summary>
    public class ProcCatTests
    {
        [Fact]
        public void WhitelistedNameIsClassifiedAtOnce()
        {
            var firefox = new ProcessModel { Name = "FIREFOX" };
            Assert.True(new ProcessClassifyManager().ClassifyProcesses(new List<ProcessModel> { firefox }));
            Assert.Equal(4, firefox.CategoryId);
            Assert.Equal(1, firefox.Priority);
        }

        [Fact]
        public void RunningProcessIsClassifiedByItsRulesInTheBackground()
        {
            string name = Process.GetCurrentProcess().ProcessName;
            var rules = new TzzModelRepository(new SQLiteHelper(PathHelper.GetDBFilePath()));
            rules.Add(new TzzModel { ProName = name, Class = 2, Probability = 0.95 });
            try
            {
                var self = new ProcessModel { Name = name };
                var stranger = new ProcessModel { Name = "no-such-process" };
                new ProcessClassifyManager().ClassifyProcesses(new List<ProcessModel> { self, stranger });
                for (int i = 0; i < 100 && self.Priority == 0; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Equal(2, self.CategoryId);
                Assert.Equal(3, self.Priority);
                Assert.Equal(0, stranger.CategoryId);
            }
            finally
            {
                rules.Delete(name);
            }
        }
    }
}
