using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Contract;
using Evritra.Modern.ImController.ImClient.Models;
using GarneVel;

namespace Evritra.Modern.ImController.ImClient
{
    /// <summary>The plugin host client's root namespace.</summary>
    internal static class ImClientInfo
    {
        public const string ServiceEndpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";
    }
}

namespace Evritra.Modern.ImController.ImClient.Models
{
    public class ContractCommandRequest
    {
        public string Name { get; set; }
        public string RequestType { get; set; }
        public string Parameter { get; set; }
    }

    public class ContractRequest
    {
        public string Name { get; set; }
        public ContractCommandRequest Command { get; set; }
    }

    public class ResponseData
    {
        public string DataType { get; set; }
        public string Data { get; set; }
    }

    public class ContractResponse
    {
        public ResponseData Response { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorDesc { get; set; }
    }

    public class BrokerTask
    {
        public ContractResponse ContractResponse { get; set; }
    }

    public class BrokerResponse
    {
        public BrokerTask Task { get; set; }
    }

    /// <summary>A request handed to the broker; its response comes through ResponseRetreivalTask.</summary>
    public class BrokerRequestTask
    {
        public Task<BrokerResponse> ResponseRetreivalTask { get; set; }
    }
}

namespace Evritra.Modern.ImController.ImClient.Services
{
    /// <summary>
    /// The broker: hands a contract request to the service, which forwards it to the addin owning the contract; the
    /// reply's payload is the response data (DataType null when the request failed).
    /// </summary>
    public class BrokerRequestAgent
    {
        public Task<BrokerRequestTask> MakeRequestAsync(ContractRequest request, object progress, CancellationToken cancellationToken)
        {
            var reply = Task.Run(() =>
            {
                var json = new RpcClient(ImClientInfo.ServiceEndpoint).MakeRequest(new Request
                {
                    Contract = request.Name,
                    Command = request.Command?.Name,
                    Payload = request.Command?.Parameter,
                }.ToJson());
                var response = Response.FromJson(json);
                return new BrokerResponse
                {
                    Task = new BrokerTask
                    {
                        ContractResponse = new ContractResponse
                        {
                            ErrorCode = response.ErrorCode,
                            ErrorDesc = response.ErrorDesc,
                            Response = new ResponseData { DataType = response.ErrorCode == 0 ? "json" : null, Data = response.Payload },
                        },
                    },
                };
            }, cancellationToken);
            return Task.FromResult(new BrokerRequestTask { ResponseRetreivalTask = reply });
        }
    }
}
