using System;
using System.Collections.Generic;

namespace GenericMessagingAddin.Services.Repositories.Schedule
{
    public class ScheduledMessage
    {
        public Guid MessageId { get; set; }
        public DateTime DisplayTime { get; set; }
    }

    public interface IMessageScheduleAgent
    {
        void AddToSchedule(Guid messageId, DateTime displayTime);
        IEnumerable<ScheduledMessage> GetAllScheduled();
        void RemoveFromSchedule(Guid messageId);
    }

    public interface INoRequestedMessageScheduleAgent : IMessageScheduleAgent
    {
    }

    /// <summary>Messages waiting for their display time (requested ones, or the background run's own), kept in memory.</summary>
    public class MessageScheduleAgent : INoRequestedMessageScheduleAgent
    {
        private readonly List<ScheduledMessage> _scheduled = new List<ScheduledMessage>();

        public void AddToSchedule(Guid messageId, DateTime displayTime)
        {
            lock (_scheduled)
            {
                _scheduled.RemoveAll(x => x.MessageId == messageId);
                _scheduled.Add(new ScheduledMessage { MessageId = messageId, DisplayTime = displayTime });
            }
        }

        public IEnumerable<ScheduledMessage> GetAllScheduled()
        {
            lock (_scheduled)
            {
                return _scheduled.ToArray();
            }
        }

        public void RemoveFromSchedule(Guid messageId)
        {
            lock (_scheduled)
            {
                _scheduled.RemoveAll(x => x.MessageId == messageId);
            }
        }
    }
}
