using System.IO;
using Evritra.Uds.ClientEvents.Model;
using Newtonsoft.Json;

namespace Evritra.Uds.ClientEvents
{
    /// <summary>Appends each event, with its product and session, to the event file.</summary>
    public class EventLogger
    {
        internal static readonly object FileLock = new object();
        private readonly ProductContext _product;
        private readonly string _file;

        internal EventLogger(ProductContext product, string file)
        {
            _product = product;
            _file = file;
        }

        public void Log(ClientEvent clientEvent, Context context)
        {
            var line = JsonConvert.SerializeObject(new { Product = _product, Event = clientEvent, Context = context });
            lock (FileLock)
            {
                File.AppendAllText(_file, line + "\n");
            }
        }
    }
}
