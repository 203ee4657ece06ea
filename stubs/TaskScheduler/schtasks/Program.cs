// Stand-in for schtasks.exe over the task store: /Create /TN <path> /XML <file> [/F], /Delete /TN <path> [/F],
// /Change /Enable|/Disable /TN <path>, /Run /TN <path> (starts the task's Exec actions now, as the task service does when a
// trigger fires; nothing here fires triggers on time). Exit code 0 on success, 1 otherwise, with schtasks' kind of message.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TaskScheduler.Store;

namespace Schtasks
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string Arg(string name)
            {
                var i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            }

            bool Has(string name) => args.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));

            var task = Arg("/TN");
            try
            {
                if (Has("/Create") && task != null && Arg("/XML") != null)
                {
                    if (TaskStore.Load(task) != null && !Has("/F"))
                    {
                        Console.Error.WriteLine($"ERROR: Cannot create a file when that file already exists.");
                        return 1;
                    }

                    TaskStore.Save(task, XDocument.Load(Arg("/XML")));
                    Console.WriteLine($"SUCCESS: The scheduled task \"{task}\" has successfully been created.");
                    return 0;
                }

                if (Has("/Delete") && task != null && TaskStore.Delete(task))
                {
                    Console.WriteLine($"SUCCESS: The scheduled task \"{task}\" was successfully deleted.");
                    return 0;
                }

                if (Has("/Change") && task != null && (Has("/Enable") || Has("/Disable")) && TaskStore.Load(task) is XDocument document)
                {
                    TaskStore.Setting(document, "Enabled", true).Value = Has("/Enable") ? "true" : "false";
                    TaskStore.Save(task, document);
                    Console.WriteLine($"SUCCESS: The parameters of scheduled task \"{task}\" have been changed.");
                    return 0;
                }

                if (Has("/Run") && task != null && TaskStore.Load(task) is XDocument toRun)
                {
                    foreach (var exec in toRun.Descendants(TaskStore.Ns + "Exec"))
                    {
                        System.Diagnostics.Process.Start((string)exec.Element(TaskStore.Ns + "Command"), (string)exec.Element(TaskStore.Ns + "Arguments") ?? "");
                    }

                    Console.WriteLine($"SUCCESS: Attempted to run the scheduled task \"{task}\".");
                    return 0;
                }
            }
            catch (Exception e) when (e is IOException || e is System.Xml.XmlException || e is UnauthorizedAccessException || e is System.ComponentModel.Win32Exception)
            {
                Console.Error.WriteLine("ERROR: " + e.Message);
                return 1;
            }

            Console.Error.WriteLine("ERROR: The system cannot find the file specified.");
            return 1;
        }
    }
}
