using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.CoreTypes.Models.AppTagList;
using Evritra.PublishedContent.Model;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;

namespace Evritra.PublishedContent.Model
{
    /// <summary>What the content server is asked for: whose articles, of which kinds, in which language.</summary>
    public class CompendiumSubscriptionData
    {
        public string ArticleContentTypeId { get; set; }
        public string CategoryMetadataContentTypeId { get; set; }
        public string CompendiumPublisherId { get; set; }
        public string DeviceSpecificContentCategoryId { get; set; }
        public string EvritraExclusiveBlogId { get; set; }
        public string LocalizedArticleContentTypeId { get; set; }
        public bool UseNativeLanguageSupport { get; set; }
        public string LanguageId { get; set; }
    }

    /// <summary>An article of the content server (blog post).</summary>
    public class Article
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string ContentTypeId { get; set; }
        public bool Toast { get; set; }
        public string MinVersion { get; set; }
        public string[] Families { get; set; }
    }
}

namespace Evritra.PublishedContent.Services
{
    /// <summary>
    /// The published-content (compendium) client: the articles of a blog, from the content server the cloud setting
    /// CompendiumServerUrl names ({server}/{publisher}/{blog}/{language}/articles.json).
    /// </summary>
    public class CompendiumContentProvider
    {
        /// <summary>
        /// The articles to toast: of the article kinds asked for, marked for toasts, for this version of the content
        /// format and for the machine's family (an article naming no family is for all).
        /// </summary>
        public async Task<List<Article>> GetToastedArticlesAsync(string blogId, MachineInformation machineInformation, AppAndTagCollection appsAndTags,
            Version minVersion, CompendiumSubscriptionData subscription)
        {
            string server = null;
            AddinEnvironment.CloudSettings?.TryGetValue("CompendiumServerUrl", out server);
            if (string.IsNullOrEmpty(server))
            {
                Logger.Warn("No content server (setting CompendiumServerUrl).");
                return new List<Article>();
            }

            var address = $"{server.TrimEnd('/')}/{subscription.CompendiumPublisherId}/{blogId}/{subscription.LanguageId}/articles.json";
            try
            {
                using (var client = new WebClient())
                {
                    var articles = JsonConvert.DeserializeObject<List<Article>>(await client.DownloadStringTaskAsync(address)) ?? new List<Article>();
                    return articles.Where(a => a.Toast
                            && (a.ContentTypeId == subscription.ArticleContentTypeId || a.ContentTypeId == subscription.LocalizedArticleContentTypeId)
                            && (!Version.TryParse(a.MinVersion, out var version) || version >= minVersion)
                            && (a.Families == null || a.Families.Length == 0 || a.Families.Contains(machineInformation?.Family, StringComparer.OrdinalIgnoreCase)))
                        .ToList();
                }
            }
            catch (WebException ex)
            {
                Logger.Info($"Content server {address}: {ex.Message}");
                return new List<Article>();
            }
        }
    }
}
