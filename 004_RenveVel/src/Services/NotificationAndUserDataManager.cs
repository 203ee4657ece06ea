using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RenveVel.Model;
using RenveVel.PayloadTypes;
using RenveVel.Model.MessageHistory;
using RenveVel.Model.NetworkHistory;
using RenveVel.Utilities;

namespace RenveVel.Services
{
    public interface INotificationAndUserDataManager
    {
        event Func<bool> NeedToPopupPromote2Toast;

        void NetworkConnected(string ssid, Assessment? assessment, Guid interfaceGuid);
        void NetworkDisconnected(string ssid);
        void GreenNetworkConnected(string ssid);
        void YellowNetworkConnected(string ssid);
        void RedNetworkConnected(string ssid);
        void NetworkAssessmentUpdated(string ssid, Assessment? assessment, List<Explanation> explanations);
        void SessionStateChanged(SessionState state);
        List<Network> GetNetworkHistory(NetworkHistoryFilter filter);
        void CloseThread();
    }

    /// <summary>
    /// Keeps the history of connections (NetworkHistory.json in the data folder, newest last) and the toasts shown per
    /// network (through the user data agent), and shows the toasts, one at a time on its own thread. A yellow network
    /// the user chose to ignore, or a red one they chose to trust, gets no toast again.
    /// </summary>
    public class NotificationAndUserDataManager : INotificationAndUserDataManager
    {
        private const string HistoryFile = "NetworkHistory.json";

        public static NotificationAndUserDataManager Instance { get; } = new NotificationAndUserDataManager(UserDataAgent.Instance, new NotificationAgent());

        private readonly UserDataAgent _userData;
        private readonly INotificationAgent _notifications;
        private readonly BlockingCollection<Action> _toasts = new BlockingCollection<Action>();
        private bool? _userPreference;

        public event Func<bool> NeedToPopupPromote2Toast;

        public NotificationAndUserDataManager(UserDataAgent userData, INotificationAgent notifications)
        {
            _userData = userData;
            _notifications = notifications;
            new Thread(() =>
            {
                foreach (var toast in _toasts.GetConsumingEnumerable())
                {
                    try
                    {
                        toast();
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Error($"toast failed: {e.Message}");
                    }
                }
            }) { IsBackground = true, Name = "RenveVel toasts" }.Start();
        }

        public void NetworkConnected(string ssid, Assessment? assessment, Guid interfaceGuid)
        {
            UpdateHistory(history => history.Add(new Network
            {
                Ssid = ssid,
                Assessment = assessment,
                InterfaceGuid = interfaceGuid.ToString(),
                StartTime = DateTime.Now,
            }));
        }

        public void NetworkDisconnected(string ssid)
        {
            LogUtil.Logger.Info($"disconnected from [{ssid}]");
        }

        public void GreenNetworkConnected(string ssid) => Notify(ssid, AssessmentLevel.Green, PluginConstants.Get.NotificationIDGreenNetworkConnected, null);

        public void YellowNetworkConnected(string ssid) => Notify(ssid, AssessmentLevel.Yellow, PluginConstants.Get.NotificationIDYellowNetworkConnected, MessageAction.Ignore);

        public void RedNetworkConnected(string ssid) => Notify(ssid, AssessmentLevel.Red, PluginConstants.Get.NotificationIDRedNetworkConnected, MessageAction.Trust);

        /// <summary>
        /// The latest connection to the network takes the new assessment and its reasons.
        /// </summary>
        public void NetworkAssessmentUpdated(string ssid, Assessment? assessment, List<Explanation> explanations)
        {
            UpdateHistory(history =>
            {
                var latest = history.LastOrDefault(n => n.Ssid == ssid);
                if (latest != null)
                {
                    latest.Assessment = assessment;
                    latest.Explanations = explanations ?? new List<Explanation>();
                }
            });
        }

        /// <summary>
        /// When the user turns protection off and the agent can no longer watch networks, the turned-off alert offers to
        /// turn it on again.
        /// </summary>
        public void SessionStateChanged(SessionState state)
        {
            var wasOn = _userPreference;
            _userPreference = state.UserPreference;
            if (wasOn == true && state.UserPreference == false && NeedToPopupPromote2Toast?.Invoke() == true)
            {
                _toasts.Add(() => _notifications.PopupNotification(PluginConstants.Get.NotificationIDTurnedOffAlert, string.Empty));
            }
        }

        /// <summary>
        /// Connections newest first, within the last PeriodNumber days, weeks or months; each network once (its latest)
        /// when RemoveDuplicate.
        /// </summary>
        public List<Network> GetNetworkHistory(NetworkHistoryFilter filter)
        {
            IEnumerable<Network> history = _userData.Load<List<Network>>(HistoryFile);
            var since = PeriodStart(filter);
            history = history.Where(n => n.StartTime >= since).OrderByDescending(n => n.StartTime);
            if (filter?.RemoveDuplicate == true)
            {
                history = history.GroupBy(n => n.Ssid).Select(g => g.First());
            }

            return history.ToList();
        }

        public void CloseThread()
        {
            _toasts.CompleteAdding();
        }

        private static DateTime PeriodStart(NetworkHistoryFilter filter)
        {
            var number = filter?.PeriodNumber ?? 0;
            switch (filter?.PeriodType?.ToLowerInvariant())
            {
                case "day": return DateTime.Now.AddDays(-number);
                case "week": return DateTime.Now.AddDays(-7 * number);
                case "month": return DateTime.Now.AddMonths(-number);
                default: return DateTime.MinValue;
            }
        }

        private void UpdateHistory(Action<List<Network>> change)
        {
            lock (_userData)
            {
                var history = _userData.Load<List<Network>>(HistoryFile);
                change(history);
                _userData.Save(HistoryFile, history);
            }
        }

        /// <summary>
        /// Records the toast for the network (numbered) and shows it, unless the user's last choice on a toast of this
        /// level for this network was the one that silences it.
        /// </summary>
        private void Notify(string ssid, AssessmentLevel level, string notificationId, MessageAction? silencedBy)
        {
            lock (_userData)
            {
                var messages = _userData.GetMessageHistory();
                var network = messages.Networks.FirstOrDefault(n => n.Ssid == ssid);
                if (network == null)
                {
                    network = new MessageNetwork { Ssid = ssid };
                    messages.Networks.Add(network);
                }

                var last = network.Records.Where(r => r.Level == level).OrderBy(r => r.No ?? 0).LastOrDefault();
                if (silencedBy != null && last?.Action == silencedBy)
                {
                    LogUtil.Logger.Info($"[{ssid}] is {last.Action}d by the user: no {level} toast");
                    return;
                }

                network.Records.Add(new MessageRecord { Level = level, No = (network.Records.Max(r => r.No) ?? 0) + 1 });
                _userData.SaveMessageHistory(messages);
            }

            _toasts.Add(() => _notifications.PopupNotification(notificationId, ssid));
        }
    }
}
