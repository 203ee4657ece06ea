namespace GarneVel.RpcCommon.Contract.Addin
{
    /// <summary>A request to an addin's settings contract (for example GarneVel.AddinSetting ReadSetting/WriteSetting).</summary>
    public class RequestSetting<TContract, TCommand, TPayload> : Invocation<TContract, TCommand, TPayload>
    {
        public RequestSetting(TContract contract, TCommand command, TPayload payload) : base(contract, command, payload)
        {
        }
    }
}
