/*
 * Keeps unsent metric payloads as strings in the Values of an ApplicationDataContainer, one entry
 * per payload, under keys that sort by creation time. There are two lazily built instances, one
 * for normal and one for forced events, reached through MetricEventContainer and
 * ForcedMetricEventContainer. A sender reads the oldest entry with GetTopItem, then either deletes
 * it with RemoveItem or rewrites its text with UpdateItem, which keeps its key and its place in
 * the order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Storage;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json.Linq;

namespace GarneVel.Features.Metrics.Services
{
    /// <summary>
    /// Pairs a stored key with its payload; Data is settable so a caller can rewrite it before
    /// calling UpdateItem with the same Id.
    /// </summary>
    public sealed class StoredEvent
    {
        public StoredEvent(string id, string data)
        {
            this.Id = id;
            this.Data = data;
        }

        public string Id { get; }
        public string Data { get; set; }
    }

    public sealed class MetricsRepository : IMetricsRepository
    {
        #region Singletons
        /// <summary>
        /// IBT metric cache storage for normal application.
        /// </summary>
        internal static MetricsRepository MetricEventContainer
        {
            get
            {
                return LazyMetricEventContainer.Value;
            }
        }

        /// <summary>
        /// IBT metric cache storage for forced event.
        /// </summary>
        internal static MetricsRepository ForcedMetricEventContainer
        {
            get
            {
                return LazyForcedMetricEventContainer.Value;
            }
        }
        #endregion

        #region Constants
        private const string SendForcedlyTag = "SendForcedly";
        private const string MetricCacheContainer = "MetricCacheContainer";
        #endregion

        #region Fields
        private readonly ApplicationDataContainer _eventsContainer;
        #endregion

        private MetricsRepository(string containerName)
        {
        }

        #region Static properties
        /// <summary>
        /// Lazy builds each instance once, on first property access, even when several threads ask
        /// at the same time.
        /// </summary>
        private static readonly Lazy<MetricsRepository> LazyMetricEventContainer =
            new Lazy<MetricsRepository>(() => new MetricsRepository("MetricEventContainer"));

        private static readonly Lazy<MetricsRepository> LazyForcedMetricEventContainer =
            new Lazy<MetricsRepository>(() => new MetricsRepository("ForcedMetricEventContainer"));
        #endregion

        /// <summary>
        /// Returns the entry with the smallest key, which is the oldest, or null when the store is
        /// empty or the read throws. An empty store gives a default pair with a null key, which the
        /// blank-key check rejects.
        /// </summary>
        public StoredEvent GetTopItem()
        {
            StoredEvent res = null;
            try
            {
                var kv = this._eventsContainer.Values.OrderBy(se => se.Key).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value != null)
                {
                    res = new StoredEvent(kv.Key, kv.Value as string);
                }
            }
            catch (Exception)
            {
            }
            return res;
        }

        /// <summary>
        /// Reads and then deletes the oldest entry; when the store is empty it returns null and
        /// deletes nothing.
        /// </summary>
        public StoredEvent PopTopItem()
        {
            var item = this.GetTopItem();
            if (item != null)
            {
                this.RemoveItem(item.Id);
            }
            return item;
        }

        /// <summary>
        /// Adds a new item to list.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool AddItem(string item)
        {
            if (string.IsNullOrEmpty(item))
            {
                return false;
            }

            try
            {
                // The key is the current tick count, an underscore and a new GUID. The ticks give
                // time order under string sorting while tick counts keep the same number of
                // digits, and the GUID keeps apart two items added in the same tick.
                this._eventsContainer.Values[$"{DateTime.Now.Ticks}_{Guid.NewGuid()}"] = item;
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Error when caching the metric item: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Updates the item.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="content">The content.</param>
        /// <returns></returns>
        public bool UpdateItem(string key, string content)
        {
            // Only a null or empty key is refused; an unknown key is written as a new entry.
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            try
            {
                this._eventsContainer.Values[key] = content;
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Error when update the metric item: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the item.
        /// </summary>
        /// <param name="id">The key.</param>
        /// <returns></returns>
        public bool RemoveItem(string id)
        {
            bool res = false;
            // Returns false when the key is absent, so a second removal of the same id just
            // reports false.
            if (this._eventsContainer.Values.ContainsKey(id))
            {
                this._eventsContainer.Values.Remove(id);
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Gets the events container.
        /// </summary>
        /// <param name="containerName">Name of the container.</param>
        /// <returns></returns>
        private static ApplicationDataContainer GetEventsContainer(string containerName)
        {
#pragma warning disable UWP007 // don't need LocalSettings persistence type.
            // Both containers are created if missing and opened if present, so the same call works
            // on first run and afterwards.
            var container = ApplicationData.Current.LocalSettings.CreateContainer(MetricCacheContainer, ApplicationDataCreateDisposition.Always);
            return container.CreateContainer(containerName, ApplicationDataCreateDisposition.Always);
#pragma warning restore UWP007 // don't need LocalSettings persistence type.
        }
    }
}
