using System.Collections.Generic;
using Evritra.VantageService.Utilities.LogUtil;

namespace UsageReminder
{
    /// <summary>What one reminder's run found, step by step; written to the log as one block.</summary>
    public class InformationStack
    {
        private readonly string _name;
        private readonly List<string> _lines = new List<string>();

        public InformationStack(string name)
        {
            _name = name;
        }

        public void Append(string line)
        {
            lock (_lines)
            {
                _lines.Add(line);
            }
        }

        public void PrintLogs()
        {
            lock (_lines)
            {
                Logger.Info($"{_name}: {string.Join(" | ", _lines)}");
                _lines.Clear();
            }
        }
    }
}
