using System;
using Tvsu.Sdk.Event;

namespace Tvsu.Engine.Process
{
    /// <summary>A task step that hands its work to the engine (PluginController): it runs the given work on the session.</summary>
    public class EngineProcess : AbstractProcess
    {
        private readonly Action<EngineProcess> _work;
        private readonly InstallProcessEvent _event;

        public EngineProcess(string name, Action<EngineProcess> work)
        {
            _work = work;
            _event = new InstallProcessEvent { ProcessName = name, GroupProcessName = "EngineGroup" };
        }

        public Tvsu.Engine.Task.Session Session => session;

        /// <summary>The step's progress, 0 to 100.</summary>
        public int Percent { get => _event.Progress; set => _event.Progress = value; }

        public override IEvent progress => _event;

        public override string GroupProcessName => _event.GroupProcessName;

        public override string processName => _event.ProcessName;

        public override void PreProcess()
        {
            Percent = 0;
        }

        public override void Start()
        {
            _work(this);
        }

        public override void PostProcess()
        {
            Percent = 100;
        }

        public override void Cancel()
        {
            Tvsu.Logic.PluginController.Instance.Cancel(processName);
        }
    }
}
