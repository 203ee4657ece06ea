using System;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.CoreAddin.AddinSettingContract.LocalSettings;

namespace GarneVel.CoreAddin.ContractHandlers.AddinSettingContract
{
    // The GarneVel.AddinSetting commands over the local settings store. A payload without a component is refused
    // (400); a store failure answers 500 with its message.

    public class WriteSettingCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            return SettingCommand.Run(payload, item =>
            {
                LocalSettingsDb.Write(item);
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            });
        }
    }

    public class ReadSettingCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            return SettingCommand.Run(payload, item =>
            {
                var found = LocalSettingsDb.Read(item);
                return found == null
                    ? new Response { ErrorCode = 404, ErrorDesc = "Setting " + item.Key + " not found" }
                    : new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = found.ToJson() };
            });
        }
    }

    public class ReadAllSettingsCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            return SettingCommand.Run(payload, item => new Response
            {
                ErrorCode = 0, ErrorDesc = "Succeed", Payload = SerializeUtil.ToJson(LocalSettingsDb.ReadAll(item))
            });
        }
    }

    public class DeleteSettingCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            return SettingCommand.Run(payload, item => LocalSettingsDb.Delete(item) > 0
                ? new Response { ErrorCode = 0, ErrorDesc = "Succeed" }
                : new Response { ErrorCode = 404, ErrorDesc = "Setting " + item.Key + " not found" });
        }
    }

    public class DeleteTableCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            return SettingCommand.Run(payload, item =>
            {
                LocalSettingsDb.DeleteTable(item);
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            });
        }
    }

    internal static class SettingCommand
    {
        internal static Response Run(string payload, Func<SettingItem, Response> action)
        {
            var item = string.IsNullOrWhiteSpace(payload) ? null : SettingItem.FromJson(payload);
            if (string.IsNullOrEmpty(item?.Component))
            {
                return new Response { ErrorCode = 400, ErrorDesc = "The setting's Component is missing" };
            }

            try
            {
                return action(item);
            }
            catch (Exception e)
            {
                return new Response { ErrorCode = 500, ErrorDesc = e.Message };
            }
        }
    }
}
