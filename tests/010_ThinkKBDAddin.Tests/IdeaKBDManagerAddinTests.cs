using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.Addin;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IdeaKBDManagerAddin.Tests
{
    /// <summary>
    /// Drives SystemUtilities.IdeaKBDManager.UserDefinedKey through HandleRequest on the addin the host finds in
    /// IdeaKBDManagerAddin.dll; the application picker opens on an X display (Xvfb when none is set).
    /// </summary>
    [Collection("registry")]
    public class IdeaKBDManagerAddinTests : IClassFixture<ServiceTests.Shared.XvfbDisplay>
    {
        private const string UdkNode = @"SOFTWARE\Evritra\Evritra Settings KBDMgr\UserDefinedKey";

        private static readonly IAddin Addin =
            GarneVel.AddinHost.AddinHost.LoadAddin("IdeaKBDManagerAddin", typeof(Entry.AddinEntry).Assembly.Location);

        private static JToken Send(string command, string payload = "", string id = null)
        {
            var response = Addin.HandleRequest(new Request { Id = id, Contract = "SystemUtilities.IdeaKBDManager.UserDefinedKey", Command = command, Payload = payload }, null);
            Assert.Equal(0, response.ErrorCode);
            return JToken.Parse(response.Payload);
        }

        private static string Key(string type, params string[] settings)
        {
            var pairs = new JArray { new JObject { ["Key"] = "UserDefinedKeyType", ["Value"] = type } };
            for (int i = 0; i < settings.Length; i += 2)
                pairs.Add(new JObject { ["Key"] = settings[i], ["Value"] = settings[i + 1] });
            return new JObject { ["SettingList"] = new JArray(new JObject { ["Settings"] = pairs }) }.ToString();
        }

        private static string Setting(JToken udk, string type, string key) =>
            (string)udk["SettingList"].First(s => (string)s["Settings"][0]["Value"] == type)["Settings"].First(p => (string)p["Key"] == key)["Value"];

        [Fact]
        public void KeyActionsAreSetChangedReadAndUninstalled()
        {
            Assert.True((bool)Send("SetUserDefinedKeyPayload", Key("0", "UserDefinedKeyActionType", "3", "INPUT_TEXT", "hello")));
            Assert.True((bool)Send("SetUserDefinedKeyPayload", Key("0", "UserDefinedKeyActionType", "1", "OPEN_WEB", "https://example.org/")));

            var udk = Send("Get-UserDefinedKey");
            Assert.Equal("1", Setting(udk, "0", "UserDefinedKeyActionType"));
            Assert.Equal("https://example.org/", Setting(udk, "0", "OPEN_WEB"));

            Assert.True((bool)Send("SetUserDefinedKeyActionChangePayload", Key("0", "UserDefinedKeyActionType", "3")));
            using (var key = Registry.CurrentUser.OpenSubKey(UdkNode + @"\0"))
                Assert.Equal("hello", key.GetValue("Parameter"));
            Assert.Equal("3", Setting(Send("Get-UserDefinedKey"), "0", "UserDefinedKeyActionType"));

            Send("Uninstall");
            Assert.Empty(Send("Get-UserDefinedKey")["SettingList"]);
        }

        [Fact]
        public void ApplicationPickedInTheSelectorIsStoredWithItsSecurityInfo()
        {
            var program = typeof(IdeaKBDManagerAddinTests).Assembly.Location;
            using (var app = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\kbdtry.exe"))
                app.SetValue(null, program);

            var picker = new Thread(() =>
            {
                for (int i = 0; i < 100; i++, Thread.Sleep(100))
                {
                    var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Select an application" && f.Visible);
                    if (form == null) continue;
                    form.Invoke((Action)(() =>
                    {
                        form.Controls.OfType<ListBox>().Single().SelectedItem = "kbdtry";
                        ((Button)form.AcceptButton).PerformClick();
                    }));
                    return;
                }
            }) { IsBackground = true };
            picker.Start();
            try
            {
                Assert.True((bool)Send("SetUserDefinedKeyPayload", Key("2", "UserDefinedKeyActionType", "0", "SELECT_APPLICATION_METHOD", "1"), "client-7"));

                using (var files = Registry.CurrentUser.OpenSubKey(UdkNode + @"\2\LaunchAppFile"))
                using (var file = files.OpenSubKey(files.GetSubKeyNames().Single()))
                {
                    Assert.Equal("kbdtry", file.GetValue("DisplayName"));
                    Assert.Equal(program, file.GetValue("FilePath"));
                    Assert.Equal(0, file.GetValue("ValidationType"));
                    Assert.Equal("Applications", file.GetValue("SelectApplicationMethod"));
                    Assert.Equal("client-7", file.GetValue("ClientID"));
                }
                var picked = Send("Get-UserDefinedKey")["SettingList"].First(s => (string)s["Settings"][0]["Value"] == "2")["Files"].Single();
                Assert.Equal("kbdtry", (string)picked["Value"]);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\kbdtry.exe", false);
                Send("Uninstall");
            }
        }
    }
}
