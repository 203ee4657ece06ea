/*
 * Creates, updates, removes and lists named policy entries by running PowerShell commands on one
 * shared runspace. Command and parameter names are ASCII strings decoded from byte tables in the
 * nested commands class. LoadCommands must therefore run before any other member, and SpaceInit
 * must open the runspace before anything is invoked. Each Do* method builds a PriCommand holding a
 * name and parameter list, and RunScript runs it under a lock, returning "ok" or text starting
 * with "fail". GetBoostAppList reads entries back and joins the names of those with a positive
 * value using "||".
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Globalization;

namespace QUAVAREN.WMD.PriImpt
{
    /// <summary>
    /// All members are static, so every caller shares the same runspace, lock and decoded strings.
    /// </summary>
    public class PriImp
    {
        /// <summary>
        /// Created when the type is initialized but not opened. SpaceInit opens it, and every
        /// PowerShell instance built here runs on it. Once SpaceDispose has run, it cannot serve
        /// further commands.
        /// </summary>
        internal static Runspace runspace = RunspaceFactory.CreateRunspace();
        /// <summary>
        /// Serializes RunScript, so only one command uses the shared runspace at a time.
        /// GetBoostAppList does not take this lock.
        /// </summary>
        private static object _lockobj = new object();

        internal static void SpaceInit()
        {
            runspace.Open();
        }
        
        internal static void SpaceDispose()
        {
            runspace.Dispose();
        }


        /// <summary>
        /// The policy name and the application match condition are both proname with ".exe"
        /// (added when missing). p2 is sent only when the flag is set.
        /// </summary>
        internal static string DoNewPriWith2p(string proname, int pri, int p2, bool isSet8021p = false)
        {
            try
            {
                // Each number is an index into commands.GetString. An unknown index gives "", and
                // every index gives null until LoadCommands has run.
                string key_0 = commands.GetString(10);
                string key_name = commands.GetString(20);
                //'-PolicyStore'
                string key_policystore = commands.GetString(21);
                //'-DSCPAction'
                string key_8021action = commands.GetString(22);
                //'-PriorityValue8021Action'
                string key_8021 = commands.GetString(23);

                // Appends ".exe" only when missing, case-insensitively: "game" becomes "game.exe",
                // while "Game.EXE" is kept as is.
                string key_name_value = proname.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? proname : proname + ".exe";
                string key_AppPathNameMatchCondition = commands.GetString(29);
                string key_policystore_value = commands.GetString(28);
                
                // The numeric values are formatted with the invariant culture, so the digits sent
                // do not depend on the machine's regional settings.
                PriCommand mycommd = new PriCommand
                {

                    CommandText = key_0,
                    Parameters = new List<PriParameter> {
                            new PriParameter {Name=key_AppPathNameMatchCondition,Value=key_name_value},
                            new PriParameter {Name=key_name,Value=key_name_value},
                            new PriParameter {Name=key_8021action,Value= pri.ToString(CultureInfo.InvariantCulture) }, new PriParameter { Name = key_policystore, Value = key_policystore_value}
                          }
                };
                // The second value is added only when the flag is set. Otherwise p2 is ignored.
                if (isSet8021p) mycommd.Parameters.Add(new PriParameter { Name = key_8021, Value = p2.ToString(CultureInfo.InvariantCulture) });

                return RunScript(mycommd);



            }
            catch (Exception ex)
            {
                // Exceptions raised while building the command give "failed …", while RunScript's
                // own failures give "fail …". Callers can test the common "fail" prefix for both.
                return "failed " + ex.Message;
            }
        }

        /// <summary>
        /// Updates an existing entry, selected only by its match condition. Unlike DoNewPriWith2p,
        /// no name parameter is sent.
        /// </summary>
        internal static string DoSetPriWith2p(string proname, int pri, int p2, bool isSet2p = false)
        {
            try
            {

                string key_0 = commands.GetString(11);

                

                //'-PolicyStore'
                string key_policystore = commands.GetString(21);
                //'-DSCPAction'
                string key_8021action = commands.GetString(22);
                // Uses the same ".exe" normalization as the other methods, so a create and a later
                // update or removal of "game" refer to the same value.
                string key_name = proname.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? proname : proname + ".exe";
                //'-PriorityValue8021Action'
                string key_DSCPAction = commands.GetString(23);

                string key_AppPathNameMatchCondition = commands.GetString(29);
                string key_policystore_value = commands.GetString(28);


                PriCommand mycommd = new PriCommand
                {

                    CommandText = key_0,
                    Parameters = new List<PriParameter> {
                            new PriParameter { Name = key_AppPathNameMatchCondition, Value = key_name },
                            new PriParameter { Name = key_8021action, Value= pri.ToString(CultureInfo.InvariantCulture) },
                            new PriParameter { Name = key_policystore, Value = key_policystore_value }
                          }
                };
                // The optional second value is added only when isSet2p is true. Otherwise p2 is
                // ignored.
                if (isSet2p) mycommd.Parameters.Add(new PriParameter { Name = key_DSCPAction, Value = p2.ToString(CultureInfo.InvariantCulture)});

                return RunScript(mycommd);
            }
            catch (Exception ex)
            {
                return "failed " + ex.Message;
            }
        }


        /// <summary>
        /// Removes the entry whose match condition equals the normalized program name in the chosen
        /// store.
        /// </summary>
        internal static string DoRemovePolicy(string proname)
        {
            try
            {
                //'-PolicyStore'
                string key_policystore = commands.GetString(21);
                //'-Confirm'
                string key_confirm = commands.GetString(24);
                string key_policystore_value = commands.GetString(28);
                string key_name = proname.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? proname : proname + ".exe";
                string key_AppPathNameMatchCondition = commands.GetString(29);

                return RunScript(new PriCommand()
                {
                    
                    CommandText = commands.GetString(12),
                    Parameters = new List<PriParameter> {
                        new PriParameter { Name = key_AppPathNameMatchCondition, Value = key_name },
                        new PriParameter { Name = key_policystore, Value = key_policystore_value },
                        new PriParameter { Name=key_confirm,Value=false }
                    }
                });
            }
            catch (Exception ex)
            {
                return "failed " + ex.Message;
            }
        }


        /// <summary>
        /// No match condition is sent, so the command applies to every entry in the given store.
        /// </summary>
        internal static string DoRemoveAllPolicy()
        {
            try
            {

                //'-PolicyStore'
                string key_policystore = commands.GetString(21);
                //'-Confirm'
                string key_confirm = commands.GetString(24);
                string key_policystore_value = commands.GetString(28);
                return RunScript(new PriCommand()
                {

                    CommandText = commands.GetString(13),
                    Parameters = new List<PriParameter> {
                        new PriParameter { Name = key_policystore, Value = key_policystore_value },
                        new PriParameter {Name=key_confirm,Value=false}
                    }
                });
            }
            catch (Exception ex)
            {
                return "failed " + ex.Message;
            }
        }


        /// <summary>
        /// A command name plus its parameters, added in list order. Value is typed as object so
        /// booleans and strings reach PowerShell unconverted.
        /// </summary>
        private class PriCommand
        {
            public string CommandText { get; set; }
            public List<PriParameter> Parameters { get; set; }
        }

        private class PriParameter
        {
            public string Name { get; set; }
            public object Value { get; set; }
        }

        /// <summary>
        /// Must run before any command is built. Until then every looked-up name is null.
        /// </summary>
        internal static void LoadCommands()
        {
            commands.LoadCommand();
        }

        /// <summary>
        /// Returns "fail" when the command is missing or contains forbidden characters, or when
        /// neither required process is running. Otherwise it invokes the command on the shared
        /// runspace and reports success or the first error.
        /// </summary>
        private static string RunScript(PriCommand pricmd)
        {
            lock(_lockobj)
            {
                if (pricmd == null || string.IsNullOrEmpty(pricmd.CommandText)) return "fail";

                // 过滤特殊字符
                if (pricmd.CommandText.IndexOfAny("\\()/#*[]".ToCharArray()) >= 0) return "fail";
                // 如果找不到GarneVel进程，则需要判断是否存在有ElbeVo进程
                var process = Process.GetProcessesByName("GarneVel");
                var process2 = Process.GetProcessesByName("ElbeVo");
                if (process.Length == 0 && process2.Length ==0) return "fail GarneVel is not running";

                using (PowerShell PowerShellInstance = PowerShell.Create())
                {
                    PowerShellInstance.Runspace = runspace;
                    PowerShellInstance.AddCommand(pricmd.CommandText.Trim());
                    if (pricmd.Parameters!=null)
                    {
                        // Names are trimmed before binding. A parameter with a null Name throws
                        // here, outside the inner try, and reaches the calling Do* method's catch.
                        foreach (var prm in pricmd.Parameters) PowerShellInstance.AddParameter(prm.Name.Trim(), prm.Value);
                    }
                    try
                    {
                        // Pipeline output is discarded. A thrown exception or a written error
                        // turns the result into "fail".
                        PowerShellInstance.Invoke();
                        // Non-terminating errors do not throw, so the error stream is checked as
                        // well. Only its first record is reported.
                        if (PowerShellInstance.Streams.Error.Count > 0) return "fail " + PowerShellInstance.Streams.Error[0].ToString();

                        return "ok";
                    }
                    catch (Exception ex)
                    {
                        return "fail " + ex.Message;
                    }
                    finally
                    {
                        PowerShellInstance.Dispose();
                    }
                }
            }

        }

        /// <summary>
        /// Reads the entries from the configured store and collects the names of those whose second
        /// property parses to an integer greater than zero. It returns an empty string when none
        /// qualify and null when anything throws. It reuses the shared runspace without taking
        /// _lockobj.
        /// </summary>
        internal static string GetBoostAppList()
        {
            try
            {

                string result = string.Empty;

                using (PowerShell PowerShellInstance = PowerShell.Create())
                {
                    //'Get-NetQosPolicy'
                    PowerShellInstance.Runspace = runspace;
                    PowerShellInstance.AddCommand(PriImp.commands.GetString(0)).AddParameter(PriImp.commands.GetString(21), PriImp.commands.GetString(28));

                    foreach (PSObject psObject in PowerShellInstance.Invoke())
                    {
                        string AppName = "";
                        int Priority = 0;
                        foreach (PSPropertyInfo psPropertyInfo in psObject.Properties)
                        {
                            if (psPropertyInfo != null)
                            {
                                // Properties are matched by exact, case-sensitive name against
                                // lookup indexes 25 and 26. Other properties are ignored.
                                if (psPropertyInfo.Name == PriImp.commands.GetString(25))
                                {
                                    AppName = psPropertyInfo.Value?.ToString();
                                }
                                else if (psPropertyInfo.Name == PriImp.commands.GetString(26))
                                {
                                    // A missing or non-numeric value leaves Priority at 0, so that
                                    // entry is left out.
                                    if (int.TryParse(psPropertyInfo.Value?.ToString(), out int priority))
                                    {
                                        Priority = priority;
                                    }
                                }
                            }
                        }
                        if (Priority > 0)
                        {
                            // A null name is concatenated as empty text, so such an entry still
                            // adds a bare separator.
                            result += AppName + "||";
                        }
                            
                    }
                }

                

                // TrimEnd treats "||" as a set of characters and strips every trailing '|'.
                // "A||B||" becomes "A||B", but a name that itself ends in '|' would also lose it.
                return result.TrimEnd("||".ToCharArray());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Holds command and parameter names as byte tables, decodes them once as ASCII in
        /// LoadCommand, and hands them out by a sparse numeric index through GetString.
        /// </summary>
        private class commands
        {
            private static readonly byte[] Command00Bytes = {
                0x47,0x65,0x74,0x2D,0x4E,0x65,0x74,0x51,0x6F,0x73,0x50,0x6F,0x6C,0x69,0x63,0x79
            };

            private static readonly byte[] Command01Bytes = {
                0x4E,0x65,0x77,0x2D,0x4E,0x65,0x74,0x51,0x6F,0x73,0x50,0x6F,0x6C,0x69,0x63,0x79
            };

            private static readonly byte[] Command02Bytes = {
                0x53,0x65,0x74,0x2D,0x4E,0x65,0x74,0x51,0x6F,0x73,0x50,0x6F,0x6C,0x69,0x63,0x79
            };

            private static readonly byte[] Command03Bytes = {
                0x52,0x65,0x6D,0x6F,0x76,0x65,0x2D,0x4E,0x65,0x74,0x51,0x6F,0x73,0x50,0x6F,0x6C,0x69,0x63,0x79
            };

            private static readonly byte[] Command04Bytes = {
                0x52,0x65,0x6D,0x6F,0x76,0x65,0x2D,0x4E,0x65,0x74,0x51,0x6F,0x73,0x50,0x6F,0x6C,0x69,0x63,0x79
            };     

            private static readonly byte[] Args01Bytes = {
                0x41,0x70,0x70,0x50,0x61,0x74,0x68,0x4E,0x61,0x6D,0x65,0x4D,0x61,0x74,
                0x63,0x68,0x43,0x6F,0x6E,0x64,0x69,0x74,0x69,0x6F,0x6E
            };

            private static readonly byte[] Args02Bytes = {
                0x50,0x6F,0x6C,0x69,0x63,0x79,0x53,0x74,0x6F,0x72,0x65
            };

            private static readonly byte[] Args03Bytes = {
                0x44,0x53,0x43,0x50,0x41,0x63,0x74,0x69,0x6F,0x6E
            };

            private static readonly byte[] Args04Bytes = {
                0x50,0x72,0x69,0x6F,0x72,0x69,0x74,0x79,0x56,0x61,0x6C,0x75,0x65,0x38,
                0x30,0x32,0x31,0x41,0x63,0x74,0x69,0x6F,0x6E
            };

            private static readonly byte[] Args05Bytes = {
                0x63,0x6F,0x6E,0x66,0x69,0x72,0x6D
            };

            private static readonly byte[] Args06Bytes = {
                0x41,0x70,0x70,0x50,0x61,0x74,0x68,0x4E,0x61,0x6D,0x65,0x4D,0x61,0x74,
                0x63,0x68,0x43,0x6F,0x6E,0x64,0x69,0x74,0x69,0x6F,0x6E
            };

            private static readonly byte[] Args07Bytes = {
                0x44,0x53,0x43,0x50,0x41,0x63,0x74,0x69,0x6F,0x6E
            };

            private static readonly byte[] Args08Bytes = {
                0x70,0x6F,0x6C,0x69,0x63,0x79,0x73,0x74,0x6F,0x72,0x65
            };

            private static readonly byte[] Args09Bytes = {
                0x61,0x63,0x74,0x69,0x76,0x65,0x73,0x74,0x6F,0x72,0x65
            };

            private static readonly byte[] Args10Bytes = {
                0x2D,0x4E,0x61,0x6D,0x65
            };

            private static readonly byte[] Args11Bytes = {
                0x41,0x63,0x74,0x69,0x76,0x65,0x53,0x74,0x6F,0x72,0x65
            };

            /// <summary>
            /// The decoded strings, each filled from the byte array of the same name. They stay
            /// null until LoadCommand runs.
            /// </summary>
            private static string Command00;
            private static string Command01;
            private static string Command02;
            private static string Command03;
            private static string Command04;

            private static string Args01;
            private static string Args02;
            private static string Args03;
            private static string Args04;
            private static string Args05;
            private static string Args06;
            private static string Args07;
            private static string Args08;
            private static string Args09;
            private static string Args10;
            private static string Args11;

            /// <summary>
            /// Decodes each array into its matching field. The fields are static, so calling this
            /// again simply reassigns the same values.
            /// </summary>
            public static void LoadCommand()
            {
                Command01 = System.Text.Encoding.ASCII.GetString(Command01Bytes) ;
                Command02 = System.Text.Encoding.ASCII.GetString(Command02Bytes);
                Command03 = System.Text.Encoding.ASCII.GetString(Command03Bytes);
                Command04 = System.Text.Encoding.ASCII.GetString(Command04Bytes);

                Command00 = System.Text.Encoding.ASCII.GetString(Command00Bytes);
                Args01 = System.Text.Encoding.ASCII.GetString(Args01Bytes);
                Args02 = System.Text.Encoding.ASCII.GetString(Args02Bytes);
                Args03 = System.Text.Encoding.ASCII.GetString (Args03Bytes);
                Args04 = System.Text.Encoding.ASCII.GetString(Args04Bytes);
                Args05 = System.Text.Encoding.ASCII.GetString(Args05Bytes);
                Args06 = System.Text.Encoding.ASCII.GetString(Args06Bytes);
                Args07 = System.Text.Encoding.ASCII.GetString(Args07Bytes);
                Args08 = System.Text.Encoding.ASCII.GetString(Args08Bytes);

                Args09 = System.Text.Encoding.ASCII.GetString(Args09Bytes);
                Args10 = System.Text.Encoding.ASCII.GetString(Args10Bytes);
                Args11 = System.Text.Encoding.ASCII.GetString(Args11Bytes);
            }

            /// <summary>
            /// Maps 0 to Command00, 10–13 to Command01–Command04, and 20–30 to Args01–Args11. For
            /// example, GetString(29) returns Args10. Any other index returns "", which RunScript
            /// rejects when used as command text.
            /// </summary>
            public static string GetString(int index)
            {
                string result;
                switch(index)
                {
                    case 0:
                        result = Command00;
                        break;
                    case 10:
                        result = Command01;
                        break;
                    case 11:
                        result = Command02;
                        break;
                    case 12:
                        result = Command03;
                        break;
                    case 13:
                        result = Command04;
                        break;
                    case 20:
                        result = Args01;
                        break;
                    case 21:
                        result = Args02;
                        break;
                    case 22:
                        result = Args03;
                        break;
                    case 23:
                        result = Args04;
                        break;
                    case 24:
                        result = Args05;
                        break;
                    case 25:
                        result = Args06;
                        break;
                    case 26:
                        result = Args07;
                        break;
                    case 27:
                        result = Args08;
                        break;
                    case 28:
                        result = Args09; 
                        break;
                    case 29:
                        result = Args10; 
                        break;
                    case 30:
                        result = Args11; 
                        break;
                    default:
                        result = "";
                        break;

                }
                return result;
            }
        }
    }

    /// <summary>
    /// A separate public table with the same load-then-look-up pattern. Several of its arrays start
    /// or end with byte 0x20 and hold longer fragments than those in commands.
    /// </summary>
    public class commands1
    {
        private static readonly byte[] Command01Bytes = {
            0x4E,0x65,0x77,0x2D,0x4E,0x65,0x74,0x51,
            0x6F,0x73,0x50,0x6F,0x6C,0x69,0x63,0x79,
            0x20,0x2D,0x4E,0x61,0x6D,0x65,0x20
        };

        private static readonly byte[] Command02Bytes = {
            0x53,0x65,0x74,0x2D,0x4E,0x65,0x74,0x51,
            0x6F,0x73,0x50,0x6F,0x6C,0x69,0x63,0x79,
            0x20,0x2D,0x4E,0x61,0x6D,0x65,0x20
        };

        private static readonly byte[] Command03Bytes = {
            0x52,0x65,0x6D,0x6F,0x76,0x65,0x2D,0x4E,
            0x65,0x74,0x51,0x6F,0x73,0x50,0x6F,0x6C,
            0x69,0x63,0x79,0x20,0x2D,0x4E,0x61,0x6D,
            0x65,0x20
        };

        private static readonly byte[] Command04Bytes = {
            0x52,0x65,0x6D,0x6F,0x76,0x65,0x2D,0x4E,
            0x65,0x74,0x51,0x6F,0x73,0x50,0x6F,0x6C,
            0x69,0x63,0x79,0x20
        };

        private static readonly byte[] Args01Bytes = {
            0x20,0x2D,0x41,0x70,0x70,0x50,0x61,0x74,
            0x68,0x4E,0x61,0x6D,0x65,0x4D,0x61,0x74,
            0x63,0x68,0x43,0x6F,0x6E,0x64,0x69,0x74,
            0x69,0x6F,0x6E,0x20
        };

        private static readonly byte[] Args02Bytes = {
            0x20,0x2D,0x50,0x6F,0x6C,0x69,0x63,0x79,
            0x53,0x74,0x6F,0x72,0x65,0x20,0x41,0x63,
            0x74,0x69,0x76,0x65,0x53,0x74,0x6F,0x72,
            0x65,0x20
        };

        private static readonly byte[] Args03Bytes = {
            0x20,0x2D,0x44,0x53,0x43,0x50,0x41,0x63,
            0x74,0x69,0x6F,0x6E,0x20
        };

        private static readonly byte[] Args04Bytes = {
            0x20,0x2D,0x50,0x72,0x69,0x6F,0x72,0x69,
            0x74,0x79,0x56,0x61,0x6C,0x75,0x65,0x38,
            0x30,0x32,0x31,0x41,0x63,0x74,0x69,0x6F,
            0x6E,0x20
        };

        private static readonly byte[] Args05Bytes = {
            0x20,0x2D,0x63,0x6F,0x6E,0x66,0x69,0x72,
            0x6D,0x3A,0x24,0x66,0x61,0x6C,0x73,0x65,
            0x20
        };

        private static string Command01;
        private static string Command02;
        private static string Command03;
        private static string Command04;
        private static string Args01;
        private static string Args02;
        private static string Args03;
        private static string Args04;
        private static string Args05;

        /// <summary>
        /// Must be called before GetString, or every valid index returns null.
        /// </summary>
        public static void LoadCommand()
        {
            Command01 = System.Text.Encoding.ASCII.GetString(Command01Bytes) ;
            Command02 = System.Text.Encoding.ASCII.GetString(Command02Bytes);
            Command03 = System.Text.Encoding.ASCII.GetString(Command03Bytes);
            Command04 = System.Text.Encoding.ASCII.GetString(Command04Bytes);
            Args01 = System.Text.Encoding.ASCII.GetString(Args01Bytes);
            Args02 = System.Text.Encoding.ASCII.GetString(Args02Bytes);
            Args03 = System.Text.Encoding.ASCII.GetString (Args03Bytes);
            Args04 = System.Text.Encoding.ASCII.GetString(Args04Bytes);
            Args05 = System.Text.Encoding.ASCII.GetString(Args05Bytes);
        }

        /// <summary>
        /// Uses the numbering of commands written in hex: 0xA–0xD (10–13) for Command01–Command04
        /// and 0x14–0x18 (20–24) for Args01–Args05. Any other index returns "".
        /// </summary>
        public static string GetString(int index)
        {
            string result;
            switch(index)
            {
                case 0xA:
                    result =Command01;
                    break;
                case 0xB:
                    result = Command02;
                    break;
                case 0xC:
                    result = Command03;
                    break;
                case 0xD:
                    result = Command04;
                    break;
                case 0x14:
                    result = Args01;
                    break;
                case 0x15:
                    result = Args02;
                    break;
                case 0x16:
                    result = Args03;
                    break;
                case 0x17:
                    result = Args04;
                    break;
                case 0x18:
                    result = Args05;
                    break;
                default:
                    result = "";
                    break;

            }
            return result;
        }
    }
}
