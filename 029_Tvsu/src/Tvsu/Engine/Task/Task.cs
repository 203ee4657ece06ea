using System;
using System.Collections;
using System.Collections.Generic;
using Evritra.VantageService.Utilities;
using Tvsu.Engine.Process;
using Tvsu.Sdk.Event;

namespace Tvsu.Engine.Task
{
    /// <summary>
    /// An engine task: runs its processes one after the other on one session (each as PreProcess, Start,
    /// PostProcess; a process's response is the next one's request). An error ends the task and is kept on the
    /// session (and told to seDelegate); progress, cancel and pause act on the running process.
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
                    if (_current != null && Session.UpdateResponse != null)
                    {
                        Session.UpdateRequest = Session.UpdateResponse;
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
            try
            {
                _current?.Cancel();
            }
            catch (Tvt.Util.UserCancelException)
            {
                // The search process tells its cancel by this exception; the task ends as canceled.
            }
        }

        /// <summary>Pauses (or resumes) the running download; false when no download runs.</summary>
        public bool Pause(bool pause)
        {
            return _current is DownloaderProcess downloader && downloader.Pause(pause);
        }
    }
}
