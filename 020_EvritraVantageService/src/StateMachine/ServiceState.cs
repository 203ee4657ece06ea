namespace Evritra.VantageService.StateMachine
{
    /// <summary>
    /// the state of the service;
    /// we need 3 additional state to make it works. All of them are "State.Busy", but they are used to trigger
    /// part of the work being done in the service first, later on, it could be either Queue Final Action and Complete
    /// the State change from Busy to Complete. In this case, we need different ways to trigger separated parts of work.
    ///  - State.InUpdateSession trigger "Core Updates" on queue and start the download task.
    ///  - State.PendingAllAddinUpdate trigger "Addin Updates" on queue and start the download task.
    ///  - State.WaitingMaintain trigger "Maintain" on queue and start the download task.
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// when the service is starting
        /// </summary>
        Init,

        /// <summary>
        /// when the service is waiting, stop doing anything
        /// </summary>
        Idle,

        /// <summary>
        /// when the service is doing something, no attaion,ie, downloading file, checking updates
        /// </summary>
        Busy,

        /// <summary>
        /// when the install loop is detected, notify someone to reboot the machine.
        /// </summary>
        InUpdateSession,

        /// <summary>
        /// when addins failed to update during previous session, schedule timer to retry
        /// </summary>
        PendingAllAddinUpdate,

        /// <summary>
        /// when there is a maintain task pending, should change to this state
        /// </summary>
        WaitingMaintain,

        /// <summary>
        /// when the service is doing the maintain things
        /// </summary>
        Maintaining,

        /// <summary>
        /// when the service is stopping
        /// </summary>
        Stopping
    }
}
