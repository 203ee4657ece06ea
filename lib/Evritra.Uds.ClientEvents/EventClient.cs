using System;
using System.IO;
using Evritra.Uds.ClientEvents.Model;

namespace Evritra.Uds.ClientEvents
{
    /// <summary>
    /// Logs events for one product into its storage folder (events.jsonl, one JSON record a line) and syncs them to the
    /// server named by the folder's uds.json.
    /// </summary>
    public class EventClient
    {
        private EventClient(ProductContext product, string storagePath)
        {
            var file = Path.Combine(storagePath, "events.jsonl");
            EventLogger = new EventLogger(product, file);
            Sync = new EventSync(file, Path.Combine(storagePath, "uds.json"));
        }

        public EventLogger EventLogger { get; }

        public EventSync Sync { get; }

        public class Builder
        {
            private ProductContext _product;
            private string _storagePath;

            public Builder ForProduct(ProductContext product)
            {
                _product = product;
                return this;
            }

            public Builder UsingStorage(string path)
            {
                _storagePath = path;
                return this;
            }

            public EventClient Build()
            {
                if (_product == null || string.IsNullOrEmpty(_storagePath))
                {
                    throw new InvalidOperationException("EventClient needs a product and a storage folder");
                }
                Directory.CreateDirectory(_storagePath);
                return new EventClient(_product, _storagePath);
            }
        }
    }
}
