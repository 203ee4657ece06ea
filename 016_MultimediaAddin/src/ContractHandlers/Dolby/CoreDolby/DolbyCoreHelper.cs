using System;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;

namespace MultimediaAddin.ContractHandlers.Dolby.CoreDolby
{
    /// <summary>
    /// The PCEE3S effect of Realtek and Conexant codecs: a codec is present when its effect class is registered,
    /// and its current mode is the "Pcee3sMode" value of that class's key (Realtek through the 64-bit view,
    /// Conexant through the apartment-threaded class). Get answers -1 and Set 255 when the codec is absent.
    /// </summary>
    public class DolbyCoreHelper
    {
        private const string RealtekClass = @"CLSID\{E0760680-E3E3-41A6-A5BE-275F5C21BDD9}";

        private const string ConexantClass = @"CLSID\{81C1B3D1-BAE2-43FB-987D-D7C7DF1F1739}";

        private const string ModeValue = "Pcee3sMode";

        public static DolbyCoreHelper Instance { get; } = new DolbyCoreHelper();

        public void IsRealtekAndConexantSupported64(ref bool realtek, ref bool conexant)
        {
            realtek = RegistryAccess.IsKeyExists(RegistryHive.ClassesRoot, RegistryView.Registry64, RealtekClass);
            conexant = RegistryAccess.IsKeyExists(RegistryHive.ClassesRoot, RegistryView.Registry64, ConexantClass);
        }

        public int GetPcee3sCurrentMode64() => GetMode(RealtekClass);

        public int SetPcee3sCurrentMode64(int mode) => SetMode(RealtekClass, mode);

        public int GetPcee3sCurrentModeApartment64() => GetMode(ConexantClass);

        public int SetPcee3sCurrentModeApartment64(int mode) => SetMode(ConexantClass, mode);

        private static int GetMode(string codecClass)
        {
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
            using (var key = root.OpenSubKey(codecClass))
            {
                return key == null ? -1 : Convert.ToInt32(key.GetValue(ModeValue, DolbyRuntimeDefs.Pcee3sProfileNumber["Cinema"]));
            }
        }

        private static int SetMode(string codecClass, int mode)
        {
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
            using (var key = root.OpenSubKey(codecClass, true))
            {
                if (key == null)
                {
                    return 255;
                }

                key.SetValue(ModeValue, mode, RegistryValueKind.DWord);
                return 0;
            }
        }
    }
}
