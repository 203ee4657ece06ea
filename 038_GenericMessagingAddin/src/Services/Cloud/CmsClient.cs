using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.Shared;
using Newtonsoft.Json;

namespace GenericMessagingAddin.Services.Cloud
{
    /// <summary>
    /// The CMS (content server) the messages come from, at the address the setting CmsServerUrl names:
    /// messages/{id}.json is one message, digest.json the campaign messages.
    /// </summary>
    public static class CmsClient
    {
        public static async Task<T> GetAsync<T>(string path) where T : class
        {
            var server = AddinData.GetSetting("CmsServerUrl");
            if (string.IsNullOrEmpty(server))
            {
                LogUtil.Logger.Warn("No CMS server (setting CmsServerUrl).");
                return null;
            }

            try
            {
                using (var client = new WebClient())
                {
                    var json = await client.DownloadStringTaskAsync(new Uri(new Uri(server.TrimEnd('/') + "/"), path));
                    return JsonConvert.DeserializeObject<T>(json);
                }
            }
            catch (WebException ex)
            {
                LogUtil.Logger.Info($"CMS {path}: {ex.Message}");
                return null;
            }
        }
    }

    public interface ICampaignDigestManager
    {
        Task<IEnumerable<Message>> GetAllMessagesAsync();
        Task<Message> GetMessageAsync(Guid id);
    }

    /// <summary>The campaign messages the CMS digest lists.</summary>
    public class CampaignDigestManager : ICampaignDigestManager
    {
        public async Task<IEnumerable<Message>> GetAllMessagesAsync()
        {
            var messages = await CmsClient.GetAsync<List<Message>>("digest.json") ?? new List<Message>();
            messages.ForEach(m => m.SourceType = SourceType.Cms);
            return messages;
        }

        public async Task<Message> GetMessageAsync(Guid id)
        {
            foreach (var message in await GetAllMessagesAsync())
            {
                if (message.Id == id)
                {
                    return message;
                }
            }

            return null;
        }
    }
}
