using System.IO;
using Newtonsoft.Json;
using RenveVel.Model;
using RenveVel.Model.MessageHistory;
using RenveVel.Utilities;

namespace RenveVel.Services
{
    public interface IUserDataAgent
    {
        MessageHistory GetMessageHistory();
        void SaveMessageHistory(MessageHistory history);
        PromoteToastState GetPromoteToastState();
        void SavePromoteToastState(PromoteToastState state);
    }

    /// <summary>
    /// The user's data, as JSON files in the addin's data folder: the toasts shown per network and the promote toast's state.
    /// </summary>
    public class UserDataAgent : IUserDataAgent
    {
        public static UserDataAgent Instance { get; } = new UserDataAgent();

        private readonly object _lock = new object();

        public MessageHistory GetMessageHistory() => Load<MessageHistory>("MessageHistory.json");

        public void SaveMessageHistory(MessageHistory history) => Save("MessageHistory.json", history);

        public PromoteToastState GetPromoteToastState() => Load<PromoteToastState>("PromoteToastState.json");

        public void SavePromoteToastState(PromoteToastState state) => Save("PromoteToastState.json", state);

        internal T Load<T>(string file) where T : new()
        {
            lock (_lock)
            {
                var path = Path.Combine(PluginConstants.Get.DataFolder, file);
                return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T() : new T();
            }
        }

        internal void Save<T>(string file, T data)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(PluginConstants.Get.DataFolder);
                File.WriteAllText(Path.Combine(PluginConstants.Get.DataFolder, file), JsonConvert.SerializeObject(data, Formatting.Indented));
            }
        }
    }
}
