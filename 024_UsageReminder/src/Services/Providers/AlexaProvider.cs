/*
 * Produces Alexa notifications by running an AlexaAgent through a fixed chain of eligibility
 * checks, and asks it for notifications only when every check passes. A one-slot semaphore
 * serializes calls per instance. Each failed check or caught exception is written both to the log
 * and to the instance's InformationStack. Any early exit returns null rather than an empty list.
 */
namespace UsageReminder.Services.Providers
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using Contracts;
	using Evritra.Modern.CoreTypes.Models.AppTagList;
	using Evritra.Modern.ImController.ImClient;
	using Evritra.PublishedContent.Model;
	using Evritra.PublishedContent.Services;
	using Evritra.VantageService.Utilities.LogUtil;
	using UsageReminder.Model;
	using UsageReminder.Utilities;
	using static Evritra.VantageService.Utilities.LogUtil.Logger;

	public class AlexaProvider : INotificationProvider
	{
		/// <summary>
		/// Has a single slot, so overlapping calls on one instance run one at a time; the finally
		/// block releases it.
		/// </summary>
		private readonly SemaphoreSlim _alexaProviderSemaphore;

		private readonly InformationStack infoStack = null;
		
		public AlexaProvider()
		{
			_alexaProviderSemaphore = new SemaphoreSlim(1);
			// Created once and handed to every AlexaAgent, so messages from all calls land in the
			// same stack.
			this.infoStack = new InformationStack(Constants.AlexaNotification);
		}

		public async Task<IEnumerable<UsageReminder.Model.Notification>> GetNotificationsAsync()
		{
			List<UsageReminder.Model.Notification> notificationToDisplay = null;
			try
			{
				await _alexaProviderSemaphore.WaitAsync();

				{
					// A fresh agent is made per call; only the information stack carries over
					// between calls.
					var alexaAgent = new AlexaAgent(infoStack);

					if (System.IO.Directory.Exists(Constants.AppLocalState))
					{
						// The six checks run in this order, and the first failure returns null
						// without running the rest.
						if (!alexaAgent.CheckPolicy())
						{ 
							infoStack.Append("AlexaProvider: CheckPolicy Failed ");
							Logger.Log(Logger.Level.Error, "AlexaProvider: CheckPolicy Failed ");
							return notificationToDisplay;
						}

						if (!alexaAgent.CheckFrequency())
						{
							infoStack.Append("AlexaProvider: CheckFrequency Failed  ");
							Logger.Log(Logger.Level.Error, "AlexaProvider: CheckFrequency Failed ");
							return notificationToDisplay;
						}
						// Empty strings are passed here and to the country, language and BIOS
						// checks.
						if (!alexaAgent.CheckFamilyName(""))
						{
							infoStack.Append("AlexaProvider:CheckFamilyName Failed  ");
							Logger.Log(Logger.Level.Error, "AlexaProvider: CheckFamilyName Failed ");
							return notificationToDisplay;
						}
						if (!alexaAgent.CheckCountryAndLanguage("",""))
						{
							infoStack.Append("AlexaProvider: CheckCountryAndLanguage Failed  ");
							Logger.Log(Logger.Level.Error, "AlexaProvider: CheckCountryAndLanguage Failed ");
							return notificationToDisplay;
						}
						if (!alexaAgent.CheckDrivers())
						{ 
							infoStack.Append("AlexaProvider: CheckDrivers Failed  ");
							Logger.Log(Logger.Level.Error, "AlexaProvider:CheckDrivers Failed ");
							return notificationToDisplay;
						}
						if (!alexaAgent.CheckBios(""))
						{
							infoStack.Append("AlexaProvider: CheckBios Failed ");
							Logger.Log(Logger.Level.Error, "AlexaProvider: CheckBios Failed ");
							return notificationToDisplay;
						}
						// Reached only after all six checks pass; the agent's result is returned
						// as it is.
						notificationToDisplay = alexaAgent.GetNotifications();
						return notificationToDisplay;
					}

					infoStack.Append("AlexaProvider: AppLocalState is not exist ");
					Logger.Log(Logger.Level.Error, "AlexaProvider: AppLocalState is not exist");
					return notificationToDisplay;
				}
			}
			catch (Exception ex)
			{
				infoStack.Append("AlexaProvider: Unknown Exception: " + ex.Message);
				Logger.Log(Logger.Level.Error, "AlexaProvider: Error while checking drivers, error message: " + ex.Message);
				return notificationToDisplay;
            }
            finally
			{
				_alexaProviderSemaphore.Release();
			}
		}
	}
}
