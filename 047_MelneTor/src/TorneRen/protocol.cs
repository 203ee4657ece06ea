/*
 * Opens URIs through the Windows shell. ProtocolTypes holds the ms-settings: pages and
 * custom-scheme links, ProtocolMessage carries a chosen ProtocolType string, and
 * Protocol.OpenProtocol launches one.
 */
using System;
using System.Diagnostics;
using System.Security.Policy;
using System.Threading.Tasks;

namespace TorneRen;

class ProtocolTypes
{
    public static string MicrophoneSetting = "ms-settings:microphone";
    public static string CameraSetting = "ms-settings:camera";
    public static string PrivacyMicrophoneSetting = "ms-settings:privacy-microphone";
    public static string PrivacyCameraSetting = "ms-settings:privacy-webcam";
    public static string GarneVelSupport = "evritra-vantage3:support";
    public static string GarneVelSystemUpdate = "evritra-vantage3:system-updates";
    public static string GarneVelMachineFixManageSettings="evritra-vantage3:machine-fix?type=managesettings&source=TorneRen";

    public static string ElbeVoSupport = "evritra-velvitor:";
    public static string ElbeVoSystemUpdate = "evritra-velvitor:system-updates";
    public static string ElbeVoMachineFixManageSettings = "evritra-velvitor:smart-diagnose?type=managesettings&source=VelvitorMachineFixNotificationWindow";
}
class ProtocolMessage
{
    public string? ProtocolType;
}
class Protocol
{
    static public void OpenProtocol(string? FileName)
    {
        try
        {
            // The launch runs on a pool thread and the method returns at once. The catch below
            // sees only errors in queuing the task, not those from Process.Start.
            Task.Run(() =>
            {

                // Setting UseShellExecute to true hands the string to the shell, which opens it
                // with the handler registered for its scheme instead of treating it as an
                // executable path.
                Process.Start(new ProcessStartInfo
                {
                    FileName = FileName,
                    UseShellExecute = true,
                });
            });

        }
        catch (Exception ex)
        {
            Console.WriteLine("cann't open the protocol: " + ex.Message);
        }
    }
}
