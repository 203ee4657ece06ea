using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace SLRecs
{
    public static class SLRecsConstants
    {
        public const string UiTemplate = "uiTemplate";
        public const string Name = "name";
        public const string StartPage = "startPage";
        public const string ADRegistryRoot = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Evritra\Messaging";
        public const string PromotionsADPolicyKey = "Promotions";
        public const string GMARegPath = @"HKEY_CURRENT_USER\Software\Evritra\GenericMessagingAddin";
        public const string PageNumberRegKeyName = "SLRecs";
        public const string PageNumberRegPath = GMARegPath + @"\" + PageNumberRegKeyName;
        public const string PageNumberRegValueName = "PageNumber";
    }

    public class SLRecsUITemplate
    {
        public string FriendlyName { get; set; }
        public Guid MsgId { get; set; }
    }

    public class SlRecsSupportedUiTemplates
    {
        public List<SLRecsUITemplate> UiTemplates { get; set; } = new List<SLRecsUITemplate>();

        public override string ToString() => string.Join(",", UiTemplates.Select(t => t.FriendlyName));
    }

    /// <summary>
    /// The offers settings: the UI templates supported (SLRecsSettings.json beside this dll: the templates and their
    /// message ids) and whether the user allows promotions (HKCU GenericMessagingAddin\SLRecs PromotionsEnabled).
    /// </summary>
    public class SLRecsSettingsAgent
    {
        private static readonly Lazy<SLRecsSettingsAgent> Instance = new Lazy<SLRecsSettingsAgent>(() => new SLRecsSettingsAgent());

        private SLRecsSettingsAgent()
        {
            var file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(SLRecsSettingsAgent).Assembly.CodeBase).LocalPath), "SLRecsSettings.json");
            if (File.Exists(file))
            {
                JsonConvert.PopulateObject(File.ReadAllText(file), this);
            }
        }

        public static SLRecsSettingsAgent GetInstance() => Instance.Value;

        public SlRecsSupportedUiTemplates SupportedUiTemplates { get; set; } = new SlRecsSupportedUiTemplates();
        public Guid SLRecsOnePageNoVantageMsgId { get; set; }
        public List<Guid> TwoPageMessageIds { get; set; } = new List<Guid>();
        public int CurrentPageNumber { get; set; }

        public bool? IsPromotionsEnabled()
        {
            var value = new RegistrySystem().LoadContainer(SLRecsConstants.PageNumberRegPath)?.GetValue("PromotionsEnabled")?.GetValueAsInt();
            return value == null ? (bool?)null : value != 0;
        }

        public bool IsSLRecsMessage(Guid id) => id != Guid.Empty && (id == SLRecsOnePageNoVantageMsgId || SupportedUiTemplates.UiTemplates.Any(t => t.MsgId == id));

        public bool IsSLRecsTwoPageMessage(Guid id) => TwoPageMessageIds.Contains(id);
    }

    /// <summary>The calls to the offers engine (SLSLib).</summary>
    public static class SLSApiAgent
    {
        public static bool Initialize()
        {
            var started = SLSLib.SlsApi.Initialize();
            LogUtil.Logger.Info($"SLS engine started: {started}");
            return started;
        }

        public static bool ValidateSystem(SLSLib.TriggerEvent triggerEvent, string supportedUiTemplates, ref string offer) => SLSLib.SlsApi.ValidateSystem(triggerEvent, supportedUiTemplates, ref offer);

        public static void SetUIResult(SLSLib.UiResult result, int pageNumber, string description) => SLSLib.SlsApi.SetUIResult(result, pageNumber, description);

        public static void Close() => SLSLib.SlsApi.Close();
    }

    /// <summary>Tells the offers engine what became of the offer UI ("UIDisplayError", ...).</summary>
    public class SLRecsNotificationResponder
    {
        public void ReceiveNotification(string result, string arguments)
        {
            if (Enum.TryParse(result, true, out SLSLib.UiResult uiResult))
            {
                SLSApiAgent.SetUIResult(uiResult, SLRecsSettingsAgent.GetInstance().CurrentPageNumber, arguments);
            }
        }
    }

    public interface IContainerSystem
    {
        IContainer LoadContainer(string path);
    }

    public interface IContainer
    {
        ContainerValue GetValue(string name);
        bool SetValue(string name, string value);
        bool CreateSubContainer(string name);
    }

    public class ContainerValue
    {
        private readonly object _value;

        public ContainerValue(object value)
        {
            _value = value;
        }

        public int? GetValueAsInt() => _value is int i ? i : int.TryParse(_value?.ToString(), out var parsed) ? parsed : (int?)null;
    }

    /// <summary>Containers are registry keys given by their full name (HKEY_CURRENT_USER\...); null when the key is not there.</summary>
    public class RegistrySystem : IContainerSystem
    {
        public IContainer LoadContainer(string path)
        {
            var split = path.IndexOf('\\');
            var root = path.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase) ? Registry.LocalMachine : Registry.CurrentUser;
            using (var key = root.OpenSubKey(path.Substring(split + 1)))
            {
                return key == null ? null : new RegistryContainer(root, path.Substring(split + 1));
            }
        }

        private class RegistryContainer : IContainer
        {
            private readonly RegistryKey _root;
            private readonly string _path;

            public RegistryContainer(RegistryKey root, string path)
            {
                _root = root;
                _path = path;
            }

            public ContainerValue GetValue(string name)
            {
                using (var key = _root.OpenSubKey(_path))
                {
                    var value = key?.GetValue(name);
                    return value == null ? null : new ContainerValue(value);
                }
            }

            public bool SetValue(string name, string value)
            {
                using (var key = _root.CreateSubKey(_path))
                {
                    key.SetValue(name, value);
                    return true;
                }
            }

            public bool CreateSubContainer(string name)
            {
                using (var key = _root.CreateSubKey(_path + "\\" + name))
                {
                    return key != null;
                }
            }
        }
    }
}
