using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.PayloadTypes.Messaging;
using GenericMessagingAddin.PayloadTypes.Messaging.QueueMessageCommand;
using GenericMessagingAddin.Services.Cloud;
using GenericMessagingAddin.Services.Notify;
using GenericMessagingAddin.Services.Repositories.Messages;
using GenericMessagingAddin.Services.Repositories.Resources;
using GenericMessagingAddin.Services.Transform;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Utilities;

namespace GenericMessagingAddin.Services
{
    /// <summary>
    /// Collects messages (the addin's own resources, else the CMS), fills them in and hands them to the display
    /// queue; keeps the message info table.
    /// </summary>
    public class MessagingEngine
    {
        private static readonly Lazy<MessagingEngine> Instance = new Lazy<MessagingEngine>(() => new MessagingEngine());

        public static MessagingEngine GetInstance() => Instance.Value;

        /// <summary>The messages collected from the CMS in this run.</summary>
        public List<Message> CmsMessagesList { get; } = new List<Message>();

        /// <summary>Whether the message collected last came from the CMS.</summary>
        public bool IsCmsMessage { get; private set; }

        /// <summary>Puts the addin's own messages and the campaign digest into the message info table.</summary>
        public async Task InitializeAsync(bool onlyLocal)
        {
            var messages = MessageAcquisitionHelper.GetAllMessagesFromResource().ToList();
            if (!onlyLocal)
            {
                messages.AddRange(await new CampaignDigestManager().GetAllMessagesAsync());
            }

            UpdateMessageInfoTable(messages);
        }

        public Task<Message> CollectMessageFromCmsAsync(TriggerMessageQueueRequest request) => CollectMessageFromCmsAsync(request.Id);

        public Task<Message> CollectMessageFromCmsAsync(MessageQueueRequest request) => CollectMessageFromCmsAsync(request.Id);

        public async Task<MessageRequestResult> CollectAndDisplayMessageAsync(MessageQueueRequest request, CancellationToken cancellationToken)
        {
            var message = MessageAcquisitionHelper.GetMessageFromResource(Guid.Parse(request.Id)) ?? await CollectMessageFromCmsAsync(request.Id);
            if (message == null)
            {
                return new MessageRequestResult { Result = Result.Fail, Description = "Can not find the message " + request.Id };
            }

            var resources = (request.Resources ?? new Substitution[0]).Select(r => new ResourceItem(message.Id, ResourceType.Substitution, r.Key, r.Value));
            if (!MessageResourceModifier.ResolveResource(resources, message, MachineInformationAgent.GetInstance().GetSystemInformation()))
            {
                LogUtil.Logger.Warn($"Can not find the resource for Message {message.Id}.");
            }

            message.SessionId = Guid.NewGuid().ToString();
            UpdateMessageInfoTable(new List<Message> { message });
            return QueueAgent.GetInstance().AddToQueue(message)
                ? new MessageRequestResult { Result = Result.Success, Description = $"Message {message.Id} queued" }
                : new MessageRequestResult { Result = Result.Fail, Description = $"Message {message.Id} is already queued or showing" };
        }

        /// <summary>The background run: queues each known message that needs no request; the queue evaluates it.</summary>
        public async Task CollectAndDisplayNoRequestedMessagesAsync()
        {
            await InitializeAsync(false);
            foreach (var message in await LocalMessageRespository.GetInstance().GetAllMessagesAsync())
            {
                if ("false".Equals(message.RequestRequired, StringComparison.OrdinalIgnoreCase))
                {
                    message.SessionId = Guid.NewGuid().ToString();
                    QueueAgent.GetInstance().AddToQueue(message);
                }
            }
        }

        public void UpdateMessageInfoTable(List<Message> messages) => LocalMessageRespository.GetInstance().Save(messages);

        private async Task<Message> CollectMessageFromCmsAsync(string id)
        {
            var message = await CmsClient.GetAsync<Message>("messages/" + id + ".json");
            IsCmsMessage = message != null;
            if (message != null)
            {
                message.SourceType = SourceType.Cms;
                lock (CmsMessagesList)
                {
                    CmsMessagesList.RemoveAll(m => m.Id == message.Id);
                    CmsMessagesList.Add(message);
                }
            }

            return message;
        }
    }
}
