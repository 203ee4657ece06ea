using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GarneVel.Features.Metrics.Utilities
{
    /// <summary>Posts metric batches over HTTP (WebRequestAgent): the reason phrase and status code come back.</summary>
    public interface IWebRequestAgent
    {
        Task<Tuple<string, int>> PostAsync(Uri url, StringContent content, CancellationToken cancellationToken);
    }
}
