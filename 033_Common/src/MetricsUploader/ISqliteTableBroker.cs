using System;
using System.Collections.Generic;
using System.Threading;
using Common.Model;
using Common.Model.Sql;

namespace Common.MetricsUploader
{
    /// <summary>
    /// One event table: events are written at once or through a queue (the returned event is set once the
    /// queued events are written), and read, deleted or marked failed by the uploader.
    /// </summary>
    public interface ISqliteTableBroker
    {
        void PersistToDbImmediately(List<LogEventRequestEx> events);

        Tuple<bool, ManualResetEvent> AddEventToQueue(LogEventRequestEx logEvent);

        Tuple<bool, ManualResetEvent> AddEventToQueue(List<LogEventRequestEx> events);

        /// <summary>
        /// The oldest events still to upload, at most count.
        /// </summary>
        List<MetricDataRecord> Read(int count);

        void Delete(IEnumerable<MetricDataRecord> records);

        void IncreaseFailCount(IEnumerable<MetricDataRecord> records);

        /// <summary>
        /// Deletes the events stored before the given UTC time and those already delivered when they were stored.
        /// </summary>
        void Purge(DateTime storedBefore);
    }
}
