/*
 * Builds at most one article toast per call. When the machine locale is known and the agent allows
 * a run, it fetches toast-eligible articles and drops those whose ids are already recorded in the
 * registry. The first remaining article becomes the notification, and its id is written back so
 * later calls skip it. A one-slot semaphore serializes calls per instance, and the
 * InformationStack is printed on every exit. Exceptions are logged and swallowed, so the caller
 * always gets a list, possibly empty.
 */
namespace UsageReminder.Services.Providers
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Contracts;
	using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
	using Evritra.PublishedContent.Model;
	using Evritra.PublishedContent.Services;
	using Evritra.VantageService.Utilities.LogUtil;
	using UsageReminder.Model;
	using UsageReminder.Utilities;
	using static Evritra.VantageService.Utilities.LogUtil.Logger;

	public class CompendiumArticleNotificationProvider : INotificationProvider
	{
		private readonly SemaphoreSlim _compendiumArticleNotificationProviderSemaphore;

		private readonly InformationStack infoStack = null;

        public CompendiumArticleNotificationProvider()
        {
            // Overlapping calls on the same instance wait on this single slot until the finally
            // block releases it.
            _compendiumArticleNotificationProviderSemaphore = new SemaphoreSlim(1);
            infoStack = new InformationStack(Constants.CompendiumArticleNotification);
        }

        public async Task<IEnumerable<UsageReminder.Model.Notification>> GetNotificationsAsync()
        {
			// Created up front so every path, including a caught exception, returns a list rather
			// than null.
			var notificationToDisplay = new List<UsageReminder.Model.Notification>();

			try
            {
                await _compendiumArticleNotificationProviderSemaphore.WaitAsync();

				{
					// Passed as the count when the toasted article is recorded below.
					var articleToastCountThreshold = 1;

					var compendiumNotificationAgent = new CompendiumArticleNotificationAgent(infoStack);

					// A null or empty locale skips the fetch entirely; the else branch then logs a
					// message about machine information.
					var language = MachineInfoChecker.Locale;
					if (!string.IsNullOrEmpty(language))
					{
						var subscriptionData = SetSubscriptionData(language);
						// Passed to the article query as the minimum version.
						var minCompendiumVersion = new Version(4, 0);
						var compendiumContentProvider = new CompendiumContentProvider();

						// When the agent declines, nothing is fetched and the empty list is
						// returned without a message from this method.
						if (compendiumNotificationAgent.ShouldRun())
						{
							var articles = await compendiumContentProvider.GetToastedArticlesAsync(Constants.EvritraExclusiveBlogId, MachineInfoChecker.GetLegacyMachineInfo(), compendiumNotificationAgent.GetAppTagCollection(), minCompendiumVersion, subscriptionData);
							if (articles.Count > 0)
							{
								var toastedArticlesInRegistry = compendiumNotificationAgent.GetToastedArticlesFromRegistry();
								// With no recorded ids, the first fetched article is toasted
								// directly; otherwise already-recorded articles are filtered out
								// first.
								if (toastedArticlesInRegistry.Count > 0)
								{
									// This left join with a null test acts as an anti-join: it
									// keeps only articles whose Id matches no registry entry, in
									// fetch order. For example, fetched A, B, C with A recorded
									// gives B, C, and B is toasted.
									var finalToastArticle = (from article in articles
															 join commonset in toastedArticlesInRegistry on article.Id equals commonset into temp
															 from t in temp.DefaultIfEmpty()
															 where t == null
															 select article).ToList();

									if (finalToastArticle.Count > 0)
									{
										UsageReminder.Model.Notification articleNotification = compendiumNotificationAgent.GetNotification(finalToastArticle[0].Id, finalToastArticle[0].Title);
										notificationToDisplay.Add(articleNotification);
										// The same three steps follow in both branches: build the
										// notification, update the registry, then record the
										// article id so a later call filters it out.
										compendiumNotificationAgent.UpdateRegistry();
										compendiumNotificationAgent.AddToastedArticleToRegistry(finalToastArticle[0].Id, articleToastCountThreshold);
									}
									else
									{
										Logger.Log(Level.Verbose, "No new articles to toast");
										infoStack.Append("No new articles to toast");
									}
								}
								else
								{
									UsageReminder.Model.Notification articleNotification = compendiumNotificationAgent.GetNotification(articles[0].Id, articles[0].Title);
									notificationToDisplay.Add(articleNotification);
									compendiumNotificationAgent.UpdateRegistry();
									compendiumNotificationAgent.AddToastedArticleToRegistry(articles[0].Id, articleToastCountThreshold);
								}

							}
							else
							{
								Logger.Log(Level.Verbose, "No new articles to toast");
								infoStack.Append("No new articles to toast");
							}
						}
					}
					else
					{
						Logger.Log(Level.Verbose, "MachineInformation is null");
						infoStack.Append("MachineInformation is null");
					}

				}
			}
			catch (Exception e)
			{
				Logger.Log(Level.Error, e.Message);
				infoStack.Append(e.Message);
			}
			finally
			{
                // Runs on every exit, including after a caught exception, and before the semaphore
                // is released.
                infoStack.PrintLogs();
				_compendiumArticleNotificationProviderSemaphore.Release();
			}

            return notificationToDisplay;
		}

        /// <summary>
        /// Sets the subscription data.
        /// </summary>
        /// <param name="language">The language.</param>
        /// <returns>CompendiumSubscriptionData.</returns>
        private CompendiumSubscriptionData SetSubscriptionData(string language)
        {
            // Copies the fixed subscription constants; only LanguageId depends on the argument.
            // The language must be non-null, which the caller guarantees by testing it first.
            var subscription = new CompendiumSubscriptionData();
            subscription.ArticleContentTypeId = Constants.ArticleContentTypeId;
            subscription.CategoryMetadataContentTypeId = Constants.CategoryMetadataContentTypeId;
            subscription.CompendiumPublisherId = Constants.CompendiumPublisherId;
            subscription.DeviceSpecificContentCategoryId = Constants.DeviceSpecificContentCategoryId;
            subscription.EvritraExclusiveBlogId = Constants.EvritraExclusiveBlogId;
            subscription.LocalizedArticleContentTypeId = Constants.LocalizedArticleContentTypeId;
            subscription.UseNativeLanguageSupport = Constants.UseNativeLanguageSupport;

            // Matches the whole lowercased string, so "FR" selects French and "zh-Hans" Simplified
            // Chinese. A region-qualified value such as "fr-FR", or any unlisted language, falls
            // back to English.
            switch (language.ToLowerInvariant())
            {
                case "fr":
                    subscription.LanguageId = Constants.FrenchLanguageId;
                    break;
                case "de":
                    subscription.LanguageId = Constants.GermanLanguageId;
                    break;
                case "ja":
                    subscription.LanguageId = Constants.JapaneseLanguageId;
                    break;
                case "ru":
                    subscription.LanguageId = Constants.RussianLanguageId;
                    break;
                case "zh-hans":
                    subscription.LanguageId = Constants.SimplifiedChineseLanguageId;
                    break;
                case "es":
                    subscription.LanguageId = Constants.SpanishLanguageId;
                    break;
                default:
                    subscription.LanguageId = Constants.EnglishLanguageId;
                    break;
            }
            return subscription;
        }
    }
}
