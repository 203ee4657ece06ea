// The run record the dialog and driver rollback stand-ins share: each run's arguments appended as one line to a file in
// the folder the environment variable names (default <temp>/Evritra/<name>), and the trimmed text of the file there
// that holds the answer ("" when it is absent).
using System;
using System.IO;

internal static class RecordedRun
{
    public static string Answer(string[] args, string variable, string name, string record, string answer)
    {
        var folder = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrEmpty(folder))
        {
            folder = Path.Combine(Path.GetTempPath(), "Evritra", name);
        }

        Directory.CreateDirectory(folder);
        File.AppendAllText(Path.Combine(folder, record), string.Join(" ", args) + Environment.NewLine);
        var answerFile = Path.Combine(folder, answer);
        return File.Exists(answerFile) ? File.ReadAllText(answerFile).Trim() : string.Empty;
    }
}
