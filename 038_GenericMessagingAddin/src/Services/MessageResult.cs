/*
 * Plain data holder carrying a message id, queueing flags and a text description.
 */
using GenericMessagingAddin.Shared.Telemetry;
using System;

namespace GenericMessagingAddin.Services
{
    public class MessageResult
    {
        public Guid Id;
        public bool NeedSendQueuedMetrics;
        public bool WasQueued;
        public string Description;
    }
}
