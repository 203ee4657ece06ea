/*
 * Declares the command-line switches that the CommandLine parser binds into an Options instance.
 * Program trims and parses the arguments into it, then reads Entry, Restart and AMO to decide
 * whether and how the widget starts.
 */
using CommandLine;

namespace ObnoRo
{
    /// <summary>
    /// Command line options
    /// </summary>
    public class Options
    {
        /// <summary>
        /// Entry is the only required switch. If it is missing, parsing fails and Value is null, so
        /// Program logs the parser errors and exits.
        /// </summary>
        [Option("entry", Required = true, HelpText = "entry UI name")]
        public string Entry { get; set; }

        [Option("msgNotificationArgs", Required = false, HelpText = "Messaging notification arguments")]
        public string MsgNotificationArgs { get; set; }

        /// <summary>
        /// Boolean switches are false when absent. AMO is cross-checked against AmoAgent's own
        /// state at startup, and the process quits if they disagree.
        /// </summary>
        [Option("AMO", Required = false, HelpText = "AMO par for show and hide")]
        public bool AMO { get; set; }

        [Option("StartByContractEnable", Required = false, HelpText = "Start By Contract Battery Widget Enable")]
        public bool StartByContractEnable { get; set; }

        [Option("StartInSessionLogon", Required = false, HelpText = "Start when SessionLogon")]
        public bool StartInSessionLogon { get; set; }

        [Option("StartInSessionUnlock", Required = false, HelpText = "Start when SessionUnlock")]
        public bool StartInSessionUnlock { get; set; }

        [Option("StartWhenCheckStatus", Required = false, HelpText = "Start when check status")]
        public bool StartWhenCheckStatus { get; set; }

        [Option("StartInInstaller", Required = false, HelpText = "Start when installed")]
        public bool StartInInstaller { get; set; }

        [Option("Restart", Required = false, HelpText = "Restart")]
        public bool Restart { get; set; }

        [Option("StartByToastNotification", Required = false, HelpText = "Start when Toast Notification")]
        public bool StartByToastNotification { get; set; }
    }
}
