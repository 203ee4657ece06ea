using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Utils
{
    public interface IHttpBroker
    {
        Task<HttpStatusCode> MakePostRequestAsync(Uri url, string content, CancellationToken cancellationToken);
    }
}
