using System.Runtime.Serialization;

namespace GarneVel.RpcCommon
{
    /// <summary>A request to the service or an addin: {contract, command, payload}, sent as JSON by RpcClient.</summary>
    [DataContract]
    public class Invocation<TContract, TCommand, TPayload>
    {
        public Invocation(TContract contract, TCommand command, TPayload payload)
        {
            Contract = contract;
            Command = command;
            Payload = payload;
        }

        [DataMember(Name = "contract")]
        public TContract Contract { get; set; }

        [DataMember(Name = "command")]
        public TCommand Command { get; set; }

        [DataMember(Name = "payload")]
        public TPayload Payload { get; set; }

        /// <summary>The client a request names in its payload (the shell's TriggerUpdate "Baiying"), read as clientId.</summary>
        [DataMember(Name = "clientId")]
        public TPayload ClientId => Payload;
    }
}
