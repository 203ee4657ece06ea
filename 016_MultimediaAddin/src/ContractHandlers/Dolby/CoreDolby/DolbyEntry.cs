using System;
using System.Threading;
using MultimediaAddin.ContractHandlers.Dolby.CoreDolby.DolbyAudioX2;
using MultimediaAddin.ContractHandlers.Dolby.CoreDolby.DolbyDAX3;
using MultimediaAddin.ContractHandlers.Dolby.CoreDolby.DolbyS1;

namespace MultimediaAddin.ContractHandlers.Dolby.CoreDolby
{
    /// <summary>
    /// Entry to the installed Dolby engine (DAX3, else DAX2, else DS1) with commands "&lt;interface&gt; get" and
    /// "&lt;interface&gt; set &lt;value&gt;". Interfaces: "db" (1 when an engine answers, 0 when none), "dps" (1 when the
    /// engine is a DAX one), "dp" (the Dolby switch, 0 or 1), "ap" (the active profile number). A get answers the
    /// value or -1, a set 0 or -1; no engine or an unknown interface answers 255.
    /// </summary>
    public static class DolbyEntry
    {
        public static int Entry(string category, string command)
        {
            var parts = (command ?? string.Empty).Split(' ');
            if (category != "audio" || parts.Length < 2)
            {
                return 255;
            }

            var engine = InstalledEngine();
            var set = parts[1] == "set" && parts.Length > 2;
            switch (parts[0])
            {
                case "db":
                    return engine == DriverVersion.Unknown ? 0 : 1;
                case "dps":
                    return engine == DriverVersion.DAX2 || engine == DriverVersion.DAX3 ? 1 : 0;
                case "dp":
                    return engine == DriverVersion.Unknown ? 255 : set ? SetEnabled(engine, parts[2]) : GetEnabled(engine);
                case "ap":
                    return engine == DriverVersion.Unknown ? 255 : set ? SetProfile(engine, parts[2]) : GetProfile(engine);
                default:
                    return 255;
            }
        }

        public static DriverVersion InstalledEngine()
        {
            if (DAX3Access.Instance.IsIntelligenceSupport() != -1)
            {
                return DriverVersion.DAX3;
            }

            if (Dax2Access.Instance.IsIntelligenceSupport() != -1)
            {
                return DriverVersion.DAX2;
            }

            return DS1Access.Instance.GetAvailability() == 0 ? DriverVersion.DS1 : DriverVersion.Unknown;
        }

        /// <summary>
        /// Makes the installed engine signal the handle on its next switch or profile change.
        /// </summary>
        public static void SetNotifyHandle(EventWaitHandle handle)
        {
            switch (InstalledEngine())
            {
                case DriverVersion.DAX3:
                    DAX3Access.Instance.m_hNotify = handle;
                    break;
                case DriverVersion.DAX2:
                    Dax2Access.Instance.m_hNotify = handle;
                    break;
                case DriverVersion.DS1:
                    DS1Access.Instance.m_hNotify = handle;
                    break;
            }
        }

        private static int GetEnabled(DriverVersion engine) =>
            engine == DriverVersion.DAX3 ? DAX3Access.Instance.GetDolbyEnabled()
            : engine == DriverVersion.DAX2 ? Dax2Access.Instance.GetDolbyEnabled()
            : DS1Access.Instance.GetDolbyEnabled();

        private static int SetEnabled(DriverVersion engine, string value) =>
            engine == DriverVersion.DAX3 ? DAX3Access.Instance.SetDolbyEnabled(value)
            : engine == DriverVersion.DAX2 ? Dax2Access.Instance.SetDolbyEnabled(value)
            : DS1Access.Instance.SetDolbyEnabled(value);

        private static int GetProfile(DriverVersion engine) =>
            engine == DriverVersion.DAX3 ? DAX3Access.Instance.GetCurrentMode()
            : engine == DriverVersion.DAX2 ? Dax2Access.Instance.GetCurrentMode()
            : DS1Access.Instance.GetActiveProfile();

        private static int SetProfile(DriverVersion engine, string value) =>
            engine == DriverVersion.DAX3 ? DAX3Access.Instance.SetCurrentMode(value)
            : engine == DriverVersion.DAX2 ? Dax2Access.Instance.SetCurrentMode(value)
            : DS1Access.Instance.SetActiveProfile(value);
    }
}
