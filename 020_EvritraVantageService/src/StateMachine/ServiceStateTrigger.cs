namespace Evritra.VantageService.StateMachine
{
    /// <summary>
    /// the trigger
    /// </summary>
    public enum ServiceStateTrigger
    {
        /// <summary>
        /// it need give back the status just now
        /// </summary>
        HandleRequest,

        /// <summary>
        /// the service is idle
        /// </summary>
        Idle,

        /// <summary>
        /// stop the service
        /// </summary>
        Stop,

        /// <summary>
        /// we detect there is an update
        /// </summary>
        DetectUpdate,

        /// <summary>
        /// busy work on nothing
        /// </summary>
        NoUpdates,

        /// <summary>
        /// we need to do some maintain
        /// </summary>
        Maintain,

        /// <summary>
        /// trigger update when reboot or we should download task is rescheduled to be 1 minute later
        /// </summary>
        TriggerInstall,

        /// <summary>
        /// Moving addin to fail retry queue
        /// </summary>
        PendingAddinUpdate,

        /// <summary>
        /// Complete addin only update
        /// </summary>
        CompleteAddinOnlyUpdate
    }
}
