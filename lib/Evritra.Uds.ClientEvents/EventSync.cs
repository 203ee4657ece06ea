using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Evritra.Uds.ClientEvents
{
    /// <summary>
    /// Sends the logged events as a JSON array to the "ServerUrl" of uds.json; the file is emptied once the server
    /// accepts them. Without a server the events stay.
    /// </summary>
    public class EventSync
    {
        private readonly string _eventFile;
        private readonly string _configFile;

        internal EventSync(string eventFile, string configFile)
        {
            _eventFile = eventFile;
            _configFile = configFile;
        }

        public async Task<SyncResult> SyncWithCloudAsync()
        {
            var server = File.Exists(_configFile) ? (string)JObject.Parse(File.ReadAllText(_configFile))["ServerUrl"] : null;
            if (string.IsNullOrEmpty(server))
            {
                return new SyncResult("NoServer");
            }
            string[] lines;
            lock (EventLogger.FileLock)
            {
                lines = File.Exists(_eventFile) ? File.ReadAllLines(_eventFile) : new string[0];
            }
            if (lines.Length == 0)
            {
                return new SyncResult("NothingToSync");
            }
            using (var client = new HttpClient())
            {
                var body = "[" + string.Join(",", lines) + "]";
                var response = await client.PostAsync(server, new StringContent(body, Encoding.UTF8, "application/json"));
                if (!response.IsSuccessStatusCode)
                {
                    return new SyncResult("Failed:" + (int)response.StatusCode);
                }
            }
            lock (EventLogger.FileLock)
            {
                var now = File.ReadAllLines(_eventFile);
                File.WriteAllLines(_eventFile, System.Linq.Enumerable.Skip(now, lines.Length));
            }
            return new SyncResult("Synced:" + lines.Length);
        }
    }

    public class SyncResult
    {
        public SyncResult(string result)
        {
            Result = result;
        }

        public string Result { get; }
    }
}
