using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.Shared;

namespace GenericMessagingAddin.Services.Repositories.Messages
{
    public interface IMessageRespository
    {
        Task<Message> GetMessageAsync(Guid id);
        Task<IEnumerable<Message>> GetAllMessagesAsync();
    }

    /// <summary>
    /// The message info table (messages.json): every message collected or shown, by id, so a toast click and the
    /// evaluation can find it again.
    /// </summary>
    public class LocalMessageRespository : IMessageRespository
    {
        private static readonly Lazy<LocalMessageRespository> Instance = new Lazy<LocalMessageRespository>(() => new LocalMessageRespository());
        private readonly JsonFileStore<Message> _store = new JsonFileStore<Message>("messages.json");

        public static LocalMessageRespository GetInstance() => Instance.Value;

        public Task<Message> GetMessageAsync(Guid id) => Task.FromResult(_store.Read().FirstOrDefault(x => x.Id == id));

        public Task<IEnumerable<Message>> GetAllMessagesAsync() => Task.FromResult<IEnumerable<Message>>(_store.Read());

        public void Save(IEnumerable<Message> messages)
        {
            _store.Update(list =>
            {
                foreach (var message in messages.Where(m => m != null))
                {
                    list.RemoveAll(x => x.Id == message.Id);
                    list.Add(message);
                }

                return list.Count;
            });
        }
    }
}
