using System.Collections.Generic;
using Common.Model.Sql;

namespace Common.MetricsUploader
{
    /// <summary>
    /// Sends events to the telemetry server of this machine's region; true when the server took them.
    /// </summary>
    public interface ILudpBroker
    {
        /// <summary>
        /// Packs the events into one LUDP package per app and user and sends each.
        /// </summary>
        bool SendAsGroup(List<MetricDataRecord> records);

        /// <summary>
        /// Sends a package already packed (a full-package event's data).
        /// </summary>
        bool SendPackage(string package);
    }
}
