/*
 * Holds the outcome of a metrics post, which starts as a failed, non-ignored result with error
 * code 400 until a caller sets the properties.
 */
using System.Net;

namespace GarneVel.Features.Metrics.Services
{
    internal class MetricsPostResult
    {
        public MetricsPostResult()
        {
            Success = false;
            IgnoreEvent = false;
            ErrorCode = (int)HttpStatusCode.BadRequest;
        }

        public bool Success { get; set; }

        public bool IgnoreEvent { get; set; }

        public int ErrorCode { get; set; }
    }
}
