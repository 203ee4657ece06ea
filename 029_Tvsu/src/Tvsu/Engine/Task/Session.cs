using System;
using System.Collections;
using System.Collections.Generic;

namespace Tvsu.Engine
{
    /// <summary>
    /// What a task's processes share: the updates asked for (each process's response is the next one's request),
    /// those deferred, the result, the sources searched, how far the updates came and the error met.
    /// </summary>
    public class Session
    {
        public enum State
        {
            NONE,
            CANDIDATE,
        }

        public State SessionState { get; set; }

        public List<string> Sources { get; } = new List<string>();

        public IList UpdateRequest { get; set; }

        public IList DeferredUpdates { get; set; }

        public IList UpdateResponse { get; set; }

        public Exception Gex { get; set; }
    }
}
