using System;
using System.Collections;
using System.Collections.Generic;
using Evritra.VantageService.Utilities;
using Tvsu.Beans;
using Tvsu.Engine.Process;
using Tvsu.Sdk.Event;

namespace Tvsu.Engine.Task
{
    /// <summary>
    /// An engine task: runs its processes one after the other on one session (the request in, the response out).
    /// Progress, cancel and pause act on the running process.
    /// </summary>
    public abstract class Task
    {
        private AbstractProcess _current;

        public Session Session { get; } = new Session();

        public IList Request { set { Session.UpdateRequest = value == null ? null : new ArrayList(value); } }

        public IList Deferred { set { Session.DeferredUpdates = value == null ? null : new ArrayList(value); } }

        public object Response => Session.UpdateResponse;

        public bool Running { get; private set; }

        public bool isCancel { get; private set; }

        public Tvt.Helpcenter.LocalRepository.searchingFolderDelegate spDelegate { get; set; }

        public Tvsu.Sdk.showErrMsgDelegate seDelegate { get; set; }

        public TaskEvent Progress => new TaskEvent { Running = Running, CurrentProcess = _current?.progress };

        protected abstract IEnumerable<AbstractProcess> Processes();

        public void StartExecution()
        {
            Running = true;
            try
            {
                foreach (var process in Processes())
                {
                    if (isCancel)
                    {
                        break;
                    }
                    _current = process;
                    process.session = Session;
                    process.PreProcess();
                    process.Start();
                    process.PostProcess();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(GetType().Name + ": " + ex.Message);
                Session.Gex = ex;
                seDelegate?.Invoke(ex.Message);
            }
            finally
            {
                Running = false;
            }
        }

        public void Cancel()
        {
            isCancel = true;
            _current?.Cancel();
            Tvsu.Logic.PluginController.Instance.Cancel(GetType().Name);
        }

        public bool Pause(bool pause)
        {
            return pause ? Tvsu.Logic.PluginController.Instance.PauseDownload() : Tvsu.Logic.PluginController.Instance.ResumeDownload();
        }
    }
}
