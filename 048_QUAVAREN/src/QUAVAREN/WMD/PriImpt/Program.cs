/*
 * Runs as a console tool whose first argument holds one or more commands, and the number of the
 * first command picks the path. Numbers 6 and 5 print a JSON list of installed and Start-menu
 * apps. Number 5 first redirects all console output into a named pipe whose name it reads from the
 * registry. Otherwise PriImp is loaded; number 4 prints its boost app list, and any other sequence
 * runs command by command, building one status line for standard output. Exit code -1 marks parse,
 * setup or command failure, and -2 a registry exception.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace QUAVAREN.WMD.PriImpt
{
    internal class Program
    {

        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE whose Session value, a binary blob, is decoded as UTF-8 to
        /// get the pipe name for command 5.
        /// </summary>
        private const string BASE_PATH = @"SOFTWARE\Evritra\VantageService\AddinData\SmartWirelessAddin\SmartWireless";
        private const string SESSION = "Session";
        [STAThread]
        static void Main(string[] args)
        {
            if (args == null || args.Length == 0)
                return;

            // Collects the status line: each command adds 'number::path:0;' on success or
            // 'number::path:-1;' on failure, e.g. '0::C:\a.exe:0;2::C:\b.exe:-1;'.
            var flag = string.Empty;
            var commands = args[0];
            var allCommandsSucc1 = true;

            var comSeparator = ";";
            var cmdSplit = @"::";
            var commandSucc = @":0";
            var commandFail = @":-1";

            var commandModels = ParseCommand(commands);

            if (commandModels == null || commandModels.Count == 0)
            {
                Console.Write("failed to parse command");
                Environment.ExitCode = -1;
                return;
            }

            // Only the first command decides between app listing (6, 5), the boost list (4) and
            // running the whole sequence.
            var cmdExecuteType = commandModels[0].Command;
            var logstr = new StringBuilder();
            try
            {
                // The return leaves Main, so listing never loads PriImp; output goes to this
                // process's own standard output.
                if (cmdExecuteType == 6)
                {
                    GetWinAppList(logstr);
                    return;
                }
                //入口： Scan All App
                if (cmdExecuteType == 5)
                {

                    var pipeName = string.Empty;
                    // CreateSubKey opens the key or creates it if absent; a newly created key has
                    // no Session value and ends in the 'failed to parse session key' branch. Any
                    // exception, such as missing rights, exits with -2.
                    RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
                    try
                    {
                        using (var UserKey = localMachine.CreateSubKey(BASE_PATH, RegistryKeyPermissionCheck.ReadSubTree))
                        {
                            if (UserKey == null)
                            {
                                Console.Write("failed to parse session");
                                Environment.ExitCode = -1;
                                return;
                            }

                            // A value of any other type, or none, exits with -1 before a pipe is
                            // opened.
                            if (UserKey.GetValue(SESSION, RegistryValueKind.Binary) is byte[] userPasswordBinaryValue)
                            {
                                pipeName = Encoding.UTF8.GetString(userPasswordBinaryValue);
                            }
                            else
                            {
                                Console.Write("failed to parse session key");
                                Environment.ExitCode = -1;
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        Environment.ExitCode = -2;
                        return;
                    }

                    if (string.IsNullOrEmpty(pipeName))
                    {
                        Console.Write("failed to parse pipeName");
                        Environment.ExitCode = -1;
                        return;
                    }

                    System.IO.Pipes.NamedPipeClientStream _pipeStream = null;
                    StreamWriter _pipeWriter = null;
                    // Saved so the finally block can put the console back before the pipe is
                    // disposed; otherwise later writes would go to a closed stream.
                    TextWriter saveConsoleOut = Console.Out;  // 记录当前 Console.Out
                    TextWriter saveConsoleError = Console.Error;  // 记录当前 Console.Error
                    try
                    {
                        if (!string.IsNullOrEmpty(pipeName))
                        {
                            // Write-only client to a pipe on the local machine; Connect throws
                            // TimeoutException if no server accepts within 5000 ms, which the
                            // outer catch turns into exit code -1.
                            _pipeStream = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, System.IO.Pipes.PipeDirection.Out);
                            _pipeStream.Connect(5000); // 超时处理 5s
                            _pipeWriter = new StreamWriter(_pipeStream) { AutoFlush = true };
                            // With AutoFlush set, each write from GetWinAppList, including the
                            // JSON, goes straight to the pipe server instead of the console.
                            Console.SetOut(_pipeWriter);
                            Console.SetError(_pipeWriter);
                        }
                        GetWinAppList(logstr);
                        return;
                    }
                    finally
                    {
                        // The console is restored before the exception leaves this block, so the
                        // outer catch writes its message to the original error stream, not the
                        // pipe.
                        Console.SetOut(saveConsoleOut);
                        Console.SetError(saveConsoleError);

                        if (_pipeWriter != null)
                        {
                             _pipeWriter.Dispose();
                            _pipeWriter = null;
                        }

                        if (_pipeStream != null)
                        {
                             _pipeStream.Dispose();
                            _pipeStream=null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.Write(logstr + Environment.NewLine + ex.Message);
                Environment.ExitCode = -1;
            }

            try
            {
                // Both setup calls must succeed before any policy command runs; if either throws,
                // the run ends with -1 and SpaceDispose is not reached.
                PriImp.LoadCommands();
                PriImp.SpaceInit();
            }
            catch
            {
                Environment.ExitCode = -1;
                return;
            }
            try
            {
                // Command 4 in first place prints the boost list and skips the rest of the command
                // list, while the finally still disposes.
                if (cmdExecuteType == 4)
                {
                    Console.Write(PriImp.GetBoostAppList());
                    return;
                }

                foreach (var command in commandModels)
                {
                    var fres = string.Empty;
                    string path = string.Empty;
                    var cmd = command.Command.ToString(CultureInfo.InvariantCulture);
                    // The number and '::' go in before the command runs, so every entry starts
                    // with its number even when it fails.
                    flag += cmd + cmdSplit;

                    if (command.Args != null && command.Args.Count > 0)
                        path = command.Args[0];

                    var cm = command.Command;

                    switch (cm)
                    {
                        // 创建
                        case 0:
                            try
                            {
                                // Creating and setting need path, CPU priority and I/O priority; a
                                // missing or non-numeric argument is reported as failure.
                                var pri = int.Parse(command.Args[1], CultureInfo.InvariantCulture);
                                var io = int.Parse(command.Args[2], CultureInfo.InvariantCulture);
                                fres = PriImp.DoNewPriWith2p(command.Args[0], pri, io, false);
                            }
                            catch
                            { fres = "fail"; }
                            break;

                        // 设置
                        case 1:
                            try
                            {
                                var pri = int.Parse(command.Args[1], CultureInfo.InvariantCulture);
                                var io = int.Parse(command.Args[2], CultureInfo.InvariantCulture);
                                fres = PriImp.DoSetPriWith2p(command.Args[0], pri, io, false);
                            }
                            catch
                            { fres = "fail"; }
                            break;

                        // 移除
                        case 2:
                            try { fres = PriImp.DoRemovePolicy(command.Args[0]); } catch { fres = "fail"; }
                            break;

                        // 全部移除
                        case 3:
                            try { fres = PriImp.DoRemoveAllPolicy(); } catch { fres = "fail"; }
                            break;
                    }

                    // Any result containing 'fail' counts as failure. Numbers with no case leave
                    // fres empty and are reported as success.
                    if (fres.Contains("fail"))
                    {
                        allCommandsSucc1 = false;
                        flag += path + commandFail + comSeparator;
                    }
                    else
                    {
                        //add success
                        if (cmd == "4")
                            flag += fres + comSeparator;
                        else
                            flag += path + commandSucc + comSeparator;
                    }
                }

                Console.Write(flag);
                // The full line is written even after failures; only the exit code marks partial
                // failure.
                if (!allCommandsSucc1)
                    Environment.ExitCode = -1;

                return;
            }
            catch (Exception)
            {
                // An exception outside the per-command try blocks exits with -1 and prints no
                // status line.
                Environment.ExitCode = -1;
                return;
            }
            finally
            {
                PriImp.SpaceDispose();
            }
        }


        /// <summary>
        /// Lists installed apps first and shortcut apps after them, then keeps the first entry per
        /// DisplayName so an installed app wins over a shortcut of the same name. The result is
        /// written as one JSON array. A null installed list throws before anything is written.
        /// </summary>
        private static void GetWinAppList(StringBuilder logstr)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var service = new InstalledProgramsService();
            // 1. 获取已安装的应用
            var winApps = service.GetInstalledApps(logstr);
            if (winApps == null) 
                throw new Exception("GetInstalledApps is NULL");

            var combinedList = winApps.ToList();

            // 2. 获取快捷方式中的应用
            var shortcutApps = service.GetInstallAppsFromShutcut(logstr);
            if (shortcutApps != null)
            {
                combinedList.AddRange(shortcutApps);
            }
            var uniqueKeys = new HashSet<string>();
            var finalList = new List<InstalledProgram>();
            // 3. 合并列表并去重（已安装应用优先）
            foreach (var shortcutApp in combinedList)
            {
                // 按显示名去重
                if (uniqueKeys.Add(shortcutApp.DisplayName))
                {
                    finalList.Add(shortcutApp);
                }
            }
            Console.Write(JsonConvert.SerializeObject(finalList));
            Environment.ExitCode = 0;
        }

        /// <summary>
        /// Splitting with a char array breaks at each '|', so the '||' separator yields empty
        /// items, which are skipped. Items without ':' or with a non-integer number are dropped
        /// silently. E.g. '0:C:\a.exe,3,2||3:' gives command 0 with args [C:\a.exe, 3, 2] and
        /// command 3 with args [''].
        /// </summary>
        private static List<CommandModel> ParseCommand(string commands)
        {
            var cmdArray = commands.Split("||".ToCharArray());
            var returnList = new List<CommandModel>();

            foreach (var item in cmdArray)
            {
                try
                {
                    if (string.IsNullOrEmpty(item))
                        continue;

                    var model = new CommandModel();
                    // Splits on the first ':' only, so a path like "C:\x" keeps its drive colon
                    // in the arguments.
                    var comArgs = item.Split(new[] { ':' }, 2);

                    if (comArgs.Length >= 2)
                    {
                        var cm = int.Parse(comArgs[0], CultureInfo.InvariantCulture);
                        // Split always returns at least one element, so Args[0] exists even when
                        // nothing follows the ':'; commas cannot be escaped.
                        var args = comArgs[1].Split(',');

                        model.Command = cm;
                        model.Args = new List<string>(args);
                        returnList.Add(model);
                    }
                }
                catch (Exception)
                {
                    // 解析失败时继续处理下一个命令
                }
            }

            return returnList;
        }

        /// <summary>
        /// Command is the number before the first ':', and Args holds the comma-separated values
        /// after it.
        /// </summary>
        private class CommandModel
        {
            public int Command { get; set; }
            public List<string> Args { get; set; }
        }
    }
}
