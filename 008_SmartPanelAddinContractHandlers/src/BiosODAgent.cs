using System.Runtime.InteropServices;

namespace SmartPanelAddin.ContractHandlers
{
    /// <summary>
    /// Firmware overdrive switch; each import returns false on failure.
    /// </summary>
    public class BiosODAgent
    {
        private const string NativeDllName = "BiosOD.dll";
        //Initialize BIOS OD data.
        [DllImport(NativeDllName)]
        public static extern bool Init();
        //Uninitialize BIOS OD data.
        [DllImport(NativeDllName)]
        public static extern bool Uninit();
        //Get BIOS OD status
        [DllImport(NativeDllName)]
        public static extern bool GetODStatus(ref bool isOpen);
        //Set BIOS OD status
        [DllImport(NativeDllName)]
        public static extern bool SetODStatus(bool isOpen);
    }
}
