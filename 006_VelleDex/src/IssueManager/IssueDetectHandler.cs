/*
 * Receives system events and hands each qualifying one to the shared detection manager on a
 * thread-pool task, so dispatching never waits for a scan. Events with no metadata, and the event
 * named IssuesDetectedEvent, are dropped before detection starts.
 */
using System;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using VelleDex.Config;
using VelleDex.EventHandler;
using VelleDex.ContractHandlers;

namespace VelleDex.IssueManager
{
    public class IssueDetectHandler : IEventHandler<SystemEvent>
    {
        /// <summary>
        /// Created lazily by GetInstance. It is volatile so the unlocked null check in GetInstance
        /// sees a fully constructed object.
        /// </summary>
        private static volatile IssueDetectHandler _instance;
        private readonly IssueDetectManager _detectManager;
        private readonly EventCenter _eventCenter;
        private static readonly object _lockObject = new object();

        private IssueDetectHandler()
        {
            _detectManager = IssueDetectManager.GetInstance();
            _eventCenter = EventCenter.GetInstance();
        }

        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the instance exists, and
        /// the inner test stops two racing callers from each constructing one.
        /// </summary>
        public static IssueDetectHandler GetInstance()
        {
            if (_instance == null)
            {
                lock (_lockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new IssueDetectHandler();
                        LogUtil.Logger.Info("IssueDetectHandler singleton instance created");
                    }
                }
            }
            return _instance;
        }

        public async Task HandleAsync(SystemEvent eventData)
        {
            try
            {
                LogUtil.Logger.Info("IssueDetectHandler: Processing event " + eventData.EventName);

                if(eventData.Metadata==null)
                    return;
                
                // 避免循环触发
                if (eventData.EventName == "IssuesDetectedEvent")
                {
                    return;
                }
                
                // 在后台线程执行 detection
                _ = Task.Run(async () =>
                {
                    try
                    {
                        _detectManager.DetectIssuesAndNotify(eventData);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error("Error during detection: " + ex.Message);
                    }
                });
                
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Error in IssueDetectHandler: " + ex.Message);
            }
            await Task.CompletedTask;
        }

        public int Priority => 2;
        
        public string HandlerId => "IssueDetectHandler";
    }
}
