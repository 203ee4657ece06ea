using System;
using System.Collections;

namespace Tvsu.Engine.Task
{
    /// <summary>What a task's processes share: the updates asked for, those deferred, the result and the error met.</summary>
    public class Session
    {
        public ArrayList UpdateRequest { get; set; }

        public ArrayList DeferredUpdates { get; set; }

        public ArrayList UpdateResponse { get; set; }

        public Exception Gex { get; set; }
    }
}
