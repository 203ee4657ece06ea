/*
 * Turns per-process priority requests into text commands for a helper executable and keeps a cache
 * of the values the helper confirms. SetPolicy and ClearPolicy build CommandContextModel entries
 * and queue them through SetCommand, which keeps at most one pending command per process name.
 * DoPolicyCommand drains the queue in batches. Each batch is joined into one argument, and the
 * helper runs once per batch after a signature check. The helper's reply is parsed back onto the
 * commands, and successful ones update _PriDic. Nothing is sent to the helper until
 * DoPolicyCommand runs.
 */
using QUAVAREN.WMD.Logger;
using QUAVAREN.WMD.Models;
using QUAVAREN.WMD.SRV;
using Evritra.Device.CertificateValidation;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace QUAVAREN.WMD.prisrv
{
    internal class PriManager
    {
        /// <summary>
        /// Largest number of queued commands sent to the helper in one run; GetCommands splits a
        /// longer queue into runs of this size.
        /// </summary>
        const int CMDMaxLen = 2048;
        /// <summary>
        /// Maps a process name to the priority value (0, 30, 38 or 46 from SetPolicy) that the
        /// helper reported as applied. Only ParseCommandResult and the cleanup path in DoCommand
        /// change it, so a queued but unrun command is not reflected here.
        /// </summary>
        ConcurrentDictionary<string, int> _PriDic = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Pending commands in queue order; SetCommand adds to it and GetCommands takes batches off
        /// its front.
        /// </summary>
        List<CommandContextModel> m_Commands = new List<CommandContextModel>();

        /// <summary>
        /// Clamps the summed priority into the level range 0..3; for example 2 + 1 + 1 = 4 becomes
        /// 3 and -1 becomes 0.
        /// </summary>
        int CalculatePriority(int priority)
        {
            int result = priority;
            if (priority < 0)
            {
                result = 0;
            }
            if (priority > 3)
            {
                result = 3;
            }
            return result;
        }
        /// <summary>
        /// Queues a clear-all command and runs the whole queue at once, so any commands already
        /// pending go out in the same run. When the clear is alone in its batch, DoCommand judges
        /// it directly; otherwise its reply entry is handled by ParseCommandResult. Exceptions
        /// reach the caller.
        /// </summary>
        public void ClearPolicy()
        {
            try
            {
                //Set Command
                CommandContextModel command = new CommandContextModel();
                command.CommandString = "3:ALL";
                command.Command = 3;
                SetCommand(command);
                DoPolicyCommand();
                return;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Returns the cached level 0..3 for a process, or 0 when it has no cached value; a cached
        /// value missing from the level table also yields 0.
        /// </summary>
        public int GetPolicy(string proName)
        {
            if (!_PriDic.ContainsKey(proName))
            {
                return 0;
            }
            return PriLevels.ConvertPriToLevel(_PriDic[proName]);
        }
        /// <summary>
        /// Builds and queues a command but does not run it. Returns -1 for a null process, 1 when
        /// the cached value already equals the new one and nothing is queued, and 0 otherwise. For
        /// example, priority 1, temppriority 0 and scenepriority 0 give level 1, value 30 and p2 3;
        /// with no cached entry the command string is 0:name,30,3.
        /// </summary>
        public int SetPolicy(ProcessInfo pinfo, int priority, int temppriority, int scenepriority = 0)
        {
            if (pinfo == null)
            {
                return -1;
            }
            CommandContextModel command = new CommandContextModel();
            command.Priority = priority;
            command.TempPriority = temppriority;
            command.ScenePriority = scenepriority;
            string procName = pinfo.ProcessName;
            command.ProcessName = procName;
            command.ProcessInfo = pinfo;
            int total = (priority + temppriority + scenepriority);
            total = CalculatePriority(total);
            // Level 0..3 maps to the values 0, 30, 38 and 46. For example, level 2 gives 38 and
            // then p2 4, and level 3 gives 46 and then p2 5.
            int pivalue = PriLevels.ConvertLevelToPri(total);
            Log.LogDebug("PriorityManager", "SetPriority:" + pinfo.ProcessName + " priority:" + priority.ToString()
                + " temppriority:" + temppriority.ToString() + " Total:" + total.ToString());
            // PritoP2 takes the level, not the value, and converts it itself.
            int p2 = PriLevels.PritoP2(total);
            command.TotalPriority = pivalue;
            //Update app priority 
            if (_PriDic.ContainsKey(procName))
            {
                int originalpi = _PriDic[procName];
                if (pivalue == originalpi)
                {
                    //Do nothind
                    return 1;
                }
                else
                {
                    // A drop to level 0 on a cached process becomes a remove command rather than
                    // an update.
                    if (pivalue == 0)
                    {
                        //Remove Priority;
                        command.CommandString = GetRemovePolicy(procName);
                        command.Command = 2;
                    }
                    else
                    {
                        command.CommandString = SetPriWith2p(procName, pivalue, p2);
                        command.Command = 1;
                    }
                }
            }
            else
            {
                // An uncached process at level 0 gets no command string, yet the command is still
                // queued below and replaces any command pending for that name.
                if (pivalue != 0)
                {
                    command.CommandString = NewPriWith2p(procName, pivalue, p2);
                    command.Command = 0;
                }
            }

            SetCommand(command);
            return 0;
        }
        /// <summary>
        /// Returns null when the signature check fails; otherwise returns the commands that were
        /// sent, with their results filled in.
        /// </summary>
        public List<CommandContextModel> DoPolicyCommand()
        {
            return DoCommand();
        }
        /// <summary>
        /// Uses the layout 1:name,value,p2. NewPriWith2p and GetRemovePolicy use codes 0 and 2 in
        /// the same way, and ClearPolicy sends 3:ALL. DoCommand joins these strings with "||".
        /// </summary>
        private string SetPriWith2p(string pname, int pri, int p2)
        {
            return "1:" + pname + "," + pri.ToString() + "," + p2.ToString();
        }
        private string NewPriWith2p(string pname, int pri, int p2)
        {
            return "0:" + pname + "," + pri.ToString() + "," + p2.ToString();
        }
        private string GetRemovePolicy(string pname)
        {
            return "2:" + pname;
        }

        /// <summary>
        /// Reads names from the cache only, so it lists just the processes whose value the helper
        /// confirmed, and it runs no helper.
        /// </summary>
        public List<string> GetAllBoostAppsFromCache()
        {
            List<string> boostapplist = new List<string>();
            foreach (var kv in _PriDic)
            {
                boostapplist.Add(kv.Key ?? "");
            }
            return boostapplist;
        }
        /// <summary>
        /// Asks the helper for its current list. The output is split on "||" with empty parts
        /// dropped, so a||b|| yields a and b. Returns an empty list when there is no output, the
        /// run fails or an exception is thrown.
        /// </summary>
        public List<string> GetAllBoostAppsFromSystem()
        {
            List<string> boostapplist = new List<string>();
            try
            {
                string cmdresult = DoGetBoostAppCommand();
                if (string.IsNullOrEmpty(cmdresult))
                {
                    return boostapplist;
                }
                boostapplist = new List<string>(cmdresult.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries));
                return boostapplist;
            }
            catch (Exception ex)
            {
                LogExcepion.Log("GetAllBoostAppsFromSystem", ex);
            }
            return boostapplist;
        }

        /// <summary>
        /// A command for a process replaces the one queued for it. Contains uses the model's
        /// equality, so the same instance is never queued twice.
        /// </summary>
        private void SetCommand(CommandContextModel command)
        {
            if (!string.IsNullOrEmpty(command.ProcessName))
            {
                // Commands with no name, such as the clear-all, are never matched here, so several
                // of them can stay queued together.
                m_Commands.RemoveAll(c => c.ProcessName == command.ProcessName);
            }
            if (!m_Commands.Contains(command))
            {
                m_Commands.Add(command);
            }
        }
        /// <summary>
        /// Takes the next batch off the front of the queue. With more than CMDMaxLen commands it
        /// moves out the first 2048 and sets hasnext, so 5000 queued commands go out as 2048, 2048
        /// and 904 over three calls. Exactly 2048 go out in one call with hasnext false. Returns
        /// null if the copy throws.
        /// </summary>
        private List<CommandContextModel> GetCommands(out bool hasnext)
        {
            hasnext = false;
            try
            {
                Log.LogDebug("PriorityManager", "GetCommand:" + m_Commands.Count.ToString());
                List<CommandContextModel> commands = new List<CommandContextModel>();
                if (m_Commands.Count > CMDMaxLen)
                {
                    commands.AddRange(m_Commands.GetRange(0, CMDMaxLen));
                    m_Commands.RemoveRange(0, CMDMaxLen);
                    hasnext = true;
                }
                else
                {
                    commands.AddRange(m_Commands);
                    m_Commands.Clear();
                }
                return commands;
            }
            catch (Exception ex)
            {
                LogExcepion.Log("GetCommands", ex);
            }
            return null;
        }
        /// <summary>
        /// Runs the helper with argument "4:" and returns its output. Returns null when the exit
        /// code is not zero, if the signature check fails or the start throws.
        /// </summary>
        private string DoGetBoostAppCommand()
        {
            string path;
            string exepath;
            GetExePath(out path, out exepath);

            try
            {
                if (!VerifySignatureHelper.GetValidStatus())
                {
                    Log.LogDebug("PriorityManager", "Verifying signature failed!");
                    return null;
                }
                Process pro = new Process();
                pro.StartInfo = new ProcessStartInfo()
                {
                    FileName = exepath,
                    Arguments = "\"4:\"",
                    WorkingDirectory = path,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                pro.Start();
                string outinfo = pro.StandardOutput.ReadToEnd();
                string outinfo1 = pro.StandardError.ReadToEnd();
                if (pro.ExitCode != 0)
                {
                    //Log Error
                    Log.LogDebug("Exception", outinfo + "__" + outinfo1);
                    return null;
                }
                return outinfo;
            }
            catch (Exception ex)
            {
                // The helper path is logged together with the exception.
                Log.LogDebug("Exception", exepath);
                LogExcepion.Log("DoGetBoostAppCommand", ex);
            }
            return null;
        }
        /// <summary>
        /// Drains the queue batch by batch, running the helper once per batch, and returns all
        /// commands from batches whose run did not throw. When the signature check fails it returns
        /// null and leaves the queue untouched. When a batch comes back empty it returns what has
        /// been gathered so far.
        /// </summary>
        private List<CommandContextModel> DoCommand()
        {

            if (!VerifySignatureHelper.GetValidStatus())
            {
                Log.LogDebug("PriorityManager", "Verifying signature failed!");
                return null;
            }
            string path;
            string exepath;
            GetExePath(out path, out exepath);

            bool hasnext = false;
            List<CommandContextModel> commandcoll = new List<CommandContextModel>();
            Log.LogDebug("PriorityManager", "Start Do Command ");

            do
            {
                var commands = GetCommands(out hasnext);
                if (commands == null || commands.Count == 0)
                {
                    return commandcoll;
                }
                string cmdorder = "";
                // Joins the batch into one argument, putting "||" after each command; for example
                // 0:a,30,3 and 2:b give 0:a,30,3||2:b||. A null CommandString adds just "||".
                commands.ForEach(c => cmdorder += (c.CommandString + "||"));

                if (string.IsNullOrEmpty(cmdorder))
                {
                    return commandcoll;
                }
                Log.LogDebug("PriorityManager", "Begin Do Command " + cmdorder);

                try
                {
                    Process pro = new Process();
                    // Double quotes are stripped from the joined text and the whole order is
                    // wrapped in one pair, so the helper receives it as a single argument.
                    pro.StartInfo = new ProcessStartInfo()
                    {
                        FileName = exepath,
                        Arguments = "\"" + cmdorder.Replace("\"", string.Empty) + "\"",
                        WorkingDirectory = path,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    pro.Start();
                    string outinfo = pro.StandardOutput.ReadToEnd();
                    string outinfo1 = pro.StandardError.ReadToEnd();
                    // Only exit code -1 is logged as a failure; the output is still parsed, and
                    // each command's success comes from its reply entry.
                    if (pro.ExitCode == -1)
                    {
                        Log.LogDebug("PriorityManager", "Do Command " + cmdorder + " Failed!" + outinfo + "__" + outinfo1);
                    }
                    bool iscleanup = false;
                    //Check Clean up!
                    if (commands.Count == 1)
                    {
                        CommandContextModel command = commands[0];
                        // A clear-all sent alone is judged from the whole output. Trailing ';' are
                        // trimmed and the rest is split on ':' with empty parts dropped. An output
                        // such as 3::ALL:0; gives three parts, and a last part of "0" marks
                        // success and empties the cache. Any other shape leaves IsSuccess unset by
                        // this run.
                        if (command.Command == 3)
                        {
                            var p3results = outinfo.TrimEnd(new char[] { ';' }).Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                            if (p3results.Length == 3)
                            {
                                command.IsSuccess = p3results[2] == "0";
                                if (command.IsSuccess)
                                {
                                    _PriDic.Clear();
                                }
                            }
                            iscleanup = true;
                        }
                    }
                    if (!iscleanup)
                    {
                        // Results are matched by process name; a batch holds one command per name.
                        Dictionary<string, CommandContextModel> contextdic = new Dictionary<string, CommandContextModel>();
                        foreach (var command in commands)
                        {
                            if (!string.IsNullOrEmpty(command.ProcessName))
                            {
                                // The first command for a name is kept; commands without a name
                                // are left out, so no result is recorded on them.
                                if (!contextdic.ContainsKey(command.ProcessName))
                                {
                                    contextdic.Add(command.ProcessName, command);
                                }
                            }
                        }
                        ParseCommandResult(outinfo, contextdic);
                    }
                    // Commands are returned even when the reply had no entry for them.
                    commandcoll.AddRange(commands);
                }
                catch (Exception ex)
                {
                    // A throwing run is logged and skipped. Its commands have already left the
                    // queue and are not added to the result, and the loop still moves on to the
                    // next batch when hasnext is set.
                    Log.LogDebug("Exception", exepath + cmdorder);
                    LogExcepion.Log(ex);
                }

            } while (hasnext);
            Log.LogDebug("PriorityManager", "Do Command Ended! ");
            return commandcoll;
        }
        /// <summary>
        /// Reads replies of the form code::name:value separated by ';'. For 0::a:0;2::b:1, a gets
        /// IsSuccess true and is cached with its TotalPriority, while b gets IsSuccess false and
        /// the cache is left alone. Code 3 with value "0" empties the cache in whatever batch it
        /// arrives. Entries that are too short, fail to parse or name a process not in the batch
        /// are skipped, and the method always returns true.
        /// </summary>
        private bool ParseCommandResult(string commands, Dictionary<string, CommandContextModel> contextdic)
        {
            string tokenspliter = ";";
            string commandspliter = "::";
            string spliter = ":";
            var cmdcoll = commands.Split(tokenspliter.ToCharArray());
            foreach (var cmdstr in cmdcoll)
            {
                try
                {
                    if (string.IsNullOrEmpty(cmdstr))
                        continue;
                    var cmds = cmdstr.Split(new string[] { commandspliter }, StringSplitOptions.RemoveEmptyEntries);
                    if (cmds.Length < 2)
                        continue;
                    int command = int.Parse(cmds[0], System.Globalization.CultureInfo.InvariantCulture);
                    var cmdcontext = cmds[1].Split(spliter.ToCharArray());
                    if (cmdcontext.Length < 2)
                        continue;
                    string pname = cmdcontext[0];
                    string value = cmdcontext[1];
                    if (command == 3)
                    {
                        if (value == "0")
                            _PriDic.Clear();
                        continue;
                    }

                    if (!contextdic.ContainsKey(pname))
                        continue;
                    CommandContextModel commandmodel = contextdic[pname];
                    // The code from the reply replaces the one the command was built with, so the
                    // cache action below follows the helper's answer.
                    commandmodel.Command = command;
                    commandmodel.ProcessName = pname;
                    commandmodel.IsSuccess = value == "0";
                    if (commandmodel.IsSuccess)
                    {
                        switch (commandmodel.Command)
                        {
                            case 0:
                                {
                                    //New Priority
                                    _PriDic.TryAdd(pname, commandmodel.TotalPriority);
                                    break;
                                }
                            case 1:
                                {
                                    //Update Priority
                                    _PriDic[pname] = commandmodel.TotalPriority;
                                    break;
                                }
                            case 2:
                                {
                                    //Remove Priority
                                    int originalpv;
                                    _PriDic.TryRemove(pname, out originalpv);
                                    break;
                                }
                            default:
                                break;
                        }

                    }
                }
                catch (Exception)
                {
                    continue;
                }

            }
            return true;
        }

        /// <summary>
        /// The helper executable is looked up in this assembly's directory, which is also used as
        /// its working directory.
        /// </summary>
        private static void GetExePath(out string path, out string exepath)
        {
            string applicationExecuteLocation = Assembly.GetExecutingAssembly().Location;
            path = Path.GetDirectoryName(applicationExecuteLocation);
            exepath = Path.Combine(path, "QUAVAREN.WMD.PriImpt.exe");
        }
    }
}
