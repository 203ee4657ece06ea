using System;
using System.Collections.Generic;
using System.Linq;
using GenericMessagingAddin.Services.Repositories.Messages;
using GenericMessagingAddin.Shared;

namespace GenericMessagingAddin.Services.Repositories.Transaction
{
    public enum TransactionType
    {
        Queued,
        Displaying,
        Displayed,
        Clicked,
        Closed,
        Error,
    }

    public class TransactionRecord
    {
        public Guid MessageId { get; set; }
        public string Category { get; set; }
        public TransactionType Type { get; set; }
        public string SessionId { get; set; }
        public DateTime Occurance { get; set; }
    }

    public interface IMessageTransactionAgent
    {
        void RecordTransaction(Guid messageId, TransactionType type, string sessionId);
        IEnumerable<TransactionRecord> GetHistory(Guid messageId, TransactionType type, string sessionId);
        IEnumerable<TransactionRecord> GetHistoryForCategory(string categoryId, TransactionType type, TimeSpan within);
        DateTime GetLatestDisplayedTime();
    }

    /// <summary>
    /// The display history of messages (transactions.json); the category is taken from the message info table
    /// when the transaction is recorded, so category throttling can count it.
    /// </summary>
    public class MessageTransactionAgent : IMessageTransactionAgent
    {
        private readonly JsonFileStore<TransactionRecord> _store = new JsonFileStore<TransactionRecord>("transactions.json");

        public void RecordTransaction(Guid messageId, TransactionType type, string sessionId)
        {
            var category = LocalMessageRespository.GetInstance().GetMessageAsync(messageId).Result?.Category;
            _store.Update(list =>
            {
                list.Add(new TransactionRecord { MessageId = messageId, Category = category, Type = type, SessionId = sessionId, Occurance = DateTime.Now });
                return list.Count;
            });
        }

        public IEnumerable<TransactionRecord> GetHistory(Guid messageId, TransactionType type, string sessionId)
        {
            return _store.Read().Where(x => x.MessageId == messageId && x.Type == type && x.SessionId == sessionId);
        }

        public IEnumerable<TransactionRecord> GetHistoryForCategory(string categoryId, TransactionType type, TimeSpan within)
        {
            var since = DateTime.Now - within;
            return _store.Read().Where(x => x.Type == type && x.Occurance >= since && string.Equals(x.Category, categoryId, StringComparison.OrdinalIgnoreCase));
        }

        public DateTime GetLatestDisplayedTime()
        {
            var displayed = _store.Read().Where(x => x.Type == TransactionType.Displayed).ToList();
            return displayed.Any() ? displayed.Max(x => x.Occurance) : DateTime.MinValue;
        }
    }
}
