using System;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.Addin;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelveZo.Tests
{
    /// <summary>
    /// Drives Bios.Assistant and SystemManagement.FnCtrlSwap through the addin the host finds in SelveZo.dll, over the
    /// BIOS classes of the WMI stand-in (a fresh device each run).
    /// </summary>
    public class SelveZoAddinTests
    {
        private const string Policy = @"SOFTWARE\Policies\Evritra\Consumer Vantage";

        private static readonly IAddin Addin = Load();

        private static IAddin Load()
        {
            File.Delete(Environment.GetEnvironmentVariable("WMI_DEVICE_STATE"));
            return GarneVel.AddinHost.AddinHost.LoadAddin("SelveZo", typeof(Entry.AddinEntry).Assembly.Location);
        }

        private static JObject Send(string contract, string command, object payload = null)
        {
            var response = Addin.HandleRequest(new Request
            {
                Contract = contract,
                Command = command,
                Payload = payload == null ? null : payload as string ?? JObject.FromObject(payload).ToString(),
                CancelEventHandle = new ManualResetEvent(false)
            }, null);
            Assert.Equal(0, response.ErrorCode);
            return JObject.Parse(response.Payload);
        }

        private static string IOValue(string name) =>
            (string)Send("Bios.Assistant", "Get-IOControl")["IOControlItems"].Single(i => (string)i["ItemName"] == name)["ItemValue"];

        private static bool SetIO(string name, string value, int control = 0) =>
            (bool)Send("Bios.Assistant", "SetIOControl", new { IOControlItems = new[] { new { ItemName = name, ItemValue = value, ItemControl = control } } })["Result"];

        [Fact]
        public void IOSwitchesAreSetAndSavedInTheBiosWithinItsSelectionsAndThePolicy()
        {
            Assert.Equal("Enable", IOValue("USBPortAccess"));
            Assert.True(SetIO("USBPortAccess", "Disable"));
            Assert.Equal("Disable", IOValue("USBPortAccess"));

            // A value the BIOS does not offer, or one that would split the BIOS parameter, changes nothing.
            Assert.False(SetIO("USBPortAccess", "Sometimes"));
            Assert.False(SetIO("USBPortAccess", "Enable;WirelessLANAccess,Disable"));
            Assert.Equal("Disable", IOValue("USBPortAccess"));

            // The policy locks the wireless LAN switch: it is passed over, and the request still succeeds.
            using (var policy = Registry.LocalMachine.CreateSubKey(Policy))
            {
                policy.SetValue("feature.wlan", 1, RegistryValueKind.DWord);
            }
            try
            {
                Assert.True(SetIO("WirelessLANAccess", "Disable"));
                Assert.Equal("Enable", IOValue("WirelessLANAccess"));
                Assert.True(SetIO("WirelessLANAccess", "Disable", 1000));
                Assert.Equal("Disable", IOValue("WirelessLANAccess"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Policy, false);
            }
        }

        [Fact]
        public void ASetFailingAtOneItemSavesNoneOfIt()
        {
            var items = new[] { new { ItemName = "IntegratedCameraAccess", ItemValue = "Disable", ItemControl = 0 }, new { ItemName = "FloppyDrive", ItemValue = "Disable", ItemControl = 0 } };

            Assert.False((bool)Send("Bios.Assistant", "SetIOControl", new { IOControlItems = items })["Result"]);
            Assert.Equal("Enable", IOValue("IntegratedCameraAccess"));
        }

        [Fact]
        public void GpuModeComesFromTheBiosAndTheGameZoneAndIsSetThroughThem()
        {
            var capability = Send("Bios.Assistant", "Get-BiosCapability");
            Assert.True((bool)capability["CommandStatus"]);
            Assert.Equal(3, (int)capability["SupportGPUMode"]);

            Assert.Equal(3, (int)Send("Bios.Assistant", "Get-GPUMode")["IGPUMode"]);
            Assert.True((bool)Send("Bios.Assistant", "SetGPUMode", new { IGPUMode = 2 })["Result"]);
            Assert.Equal(2, (int)Send("Bios.Assistant", "Get-GPUMode")["IGPUMode"]);

            Assert.Equal(new[] { "SwitchableGraphics", "DiscreteGraphics" }, Send("Bios.Assistant", "GetAdvancedGPUCapbility")["SupportedGPUMode"].ToObject<string[]>());
            Assert.True((bool)Send("Bios.Assistant", "SetAdvancedGPUMode", new { GpuMode = "DiscreteGraphics" })["Result"]);
            Assert.Equal("DiscreteGraphics", (string)Send("Bios.Assistant", "GetAdvancedGPUMode")["GpuMode"]);
            Assert.Equal(1, (int)Send("Bios.Assistant", "Get-GPUMode")["IGPUMode"]);
            Assert.True((bool)Send("Bios.Assistant", "SetAdvancedGPUMode", new { GpuMode = "SwitchableGraphics" })["Result"]);
        }

        [Fact]
        public void ConsumerGpuModeIsKeptForTheUser()
        {
            Assert.True((bool)Send("Bios.Assistant", "SetGPUModeConsumer", new { IGPUMode = 3 })["Result"]);
            Assert.Equal(3, (int)Send("Bios.Assistant", "GetGPUModeConsumer")["IGPUMode"]);
        }

        [Fact]
        public void FnCtrlSwapIsSetAndReadThroughTheBiosAssistant()
        {
            Assert.False((bool)Send("SystemManagement.FnCtrlSwap", "Get-FnCtrlSwap")["FnCtrlSwaped"]);
            Assert.True((bool)Send("SystemManagement.FnCtrlSwap", "SetFnCtrlSwap", new { FnCtrlSwaped = true })["CommandStatus"]);
            var swap = Send("SystemManagement.FnCtrlSwap", "Get-FnCtrlSwap");
            Assert.True((bool)swap["CommandStatus"]);
            Assert.True((bool)swap["FnCtrlSwaped"]);
        }

        [Fact]
        public void AnUnknownCommandIsNotSupported()
        {
            var response = Addin.HandleRequest(new Request { Contract = "Bios.Assistant", Command = "Get-Nothing" }, null);
            Assert.Equal(404, response.ErrorCode);
        }
    }
}
