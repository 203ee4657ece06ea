using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common.Model.Sql;
using Common.Utils;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Common.MetricsUploader
{
    /// <summary>
    /// Uploads the stored events on a thread of its own: when triggered, and when the transmission interval has
    /// passed since the last upload (kept in the registry, so it holds across restarts). Each table is sent in
    /// packages of PackageSize events, at most PackagesPerUpload packages a time; a full-package event is sent
    /// as it is. Sent events are deleted; a package the server refuses keeps its events (their fail count
    /// raised) and ends that table's turn. Events older than DataRemainTime are dropped unsent.
    /// </summary>
    public class AddinMetricsUploader : IAddinMetricsUploader
    {
        private readonly IAddinContext _addinContext;
        private readonly ISqliteDbBroker _sqliteBroker;
        private readonly ILudpBroker _ludpBroker;
        private readonly IRegistryQuery _registry;
        private readonly IAutoResetEvent _trigger;
        private Thread _thread;

        public AddinMetricsUploader(IAddinContext addinContext, ISqliteDbBroker sqliteBroker, ILudpBroker ludpBroker,
            ICustomTimer timer, IRegistryQuery registry, IAutoResetEvent trigger)
        {
            _addinContext = addinContext;
            _sqliteBroker = sqliteBroker;
            _ludpBroker = ludpBroker;
            _registry = registry;
            _trigger = trigger;
        }

        public void Start()
        {
            lock (this)
            {
                if (_thread == null)
                {
                    _thread = new Thread(Run) { IsBackground = true, Name = "metrics uploader" };
                    _thread.Start();
                }
            }
        }

        public void TriggerTransmit()
        {
            _trigger.Set();
        }

        private void Run()
        {
            while (true)
            {
                var due = Helper.GetLastTransmissionDate(_registry).AddMilliseconds(_addinContext.TransmissionInterval) - DateTime.Now;
                _trigger.WaitOne((int)Math.Max(0, Math.Min(due.TotalMilliseconds, int.MaxValue)));
                try
                {
                    Transmit();
                }
                catch (Exception e)
                {
                    Logger.Error("upload failed: " + e.Message);
                }

                Helper.SetLastTransmissionDate(_registry, DateTime.Now);
            }
        }

        private void Transmit()
        {
            foreach (TableType tableType in Enum.GetValues(typeof(TableType)))
            {
                var table = _sqliteBroker.GetTableBroker(tableType);
                if (table == null)
                {
                    continue;
                }

                table.Purge(DateTime.UtcNow.AddSeconds(-_addinContext.DataRemainTime));
                var fullPackages = tableType == TableType.EnforcedFullPackageEventTable;
                var records = table.Read(_addinContext.PackageSize * _addinContext.PackagesPerUpload);
                foreach (var package in records.Split(fullPackages ? 1 : _addinContext.PackageSize).Select(p => p.ToList()))
                {
                    if (fullPackages ? _ludpBroker.SendPackage(package[0].EventData) : _ludpBroker.SendAsGroup(package))
                    {
                        table.Delete(package);
                    }
                    else
                    {
                        table.IncreaseFailCount(package);
                        break;
                    }
                }

                Logger.Info($"upload of {tableType} done: {records.Count} events were due");
            }
        }
    }
}
