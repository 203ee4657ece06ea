using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace GenericMessagingAddin.Shared
{
    /// <summary>
    /// A list kept in one JSON file of the addin's data folder; each change is written at once, under one lock.
    /// </summary>
    public class JsonFileStore<T>
    {
        private readonly string _file;
        // One for each list type, and so for each file, shared by every agent's store of it.
        private static readonly object Sync = new object();

        public JsonFileStore(string fileName)
        {
            _file = Path.Combine(AddinData.Folder, fileName);
        }

        public List<T> Read()
        {
            lock (Sync)
            {
                return File.Exists(_file) ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(_file)) ?? new List<T>() : new List<T>();
            }
        }

        /// <summary>Reads the list, lets change alter it and writes it back; returns what change returned.</summary>
        public TResult Update<TResult>(Func<List<T>, TResult> change)
        {
            lock (Sync)
            {
                var items = Read();
                var result = change(items);
                File.WriteAllText(_file, JsonConvert.SerializeObject(items, Formatting.Indented));
                return result;
            }
        }
    }
}
