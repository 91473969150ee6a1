/*
 * Tracks consecutive wide failures across full status refreshes and rotates device order per
 * cycle. ShouldStopAfterFailure counts only wide failures, meaning anything except HTTP 400, 404
 * or 422, JSON errors and not-supported errors. A non-wide failure or RecordSuccess resets the
 * count. Two wide failures in a row signal a stop.
 */
namespace ElbeDex
{
    using System.Net;
    using System.Net.Http;
    using System.Text.Json;

    /// <summary>
    /// 전체 새로고침에서 연속된 광역 장애를 감지한다. 장비별 요청·해석 오류는 polling을 계속한다.
    /// </summary>
    public sealed class IotStatusRefreshCycle
    {
        public const int ConsecutiveFailuresToStop = 2;

        private int _consecutiveWideFailures;

        public void RecordSuccess()
        {
            _consecutiveWideFailures = 0;
        }

        public bool ShouldStopAfterFailure(Exception exception)
        {
            if (!IsWideFailure(exception))
            {
                _consecutiveWideFailures = 0;
                return false;
            }

            _consecutiveWideFailures++;
            // With the threshold of 2, a timeout followed by a 500 response returns true.
            return _consecutiveWideFailures >= ConsecutiveFailuresToStop;
        }

        public static bool IsWideFailure(Exception exception)
        {
            return exception switch
            {
                HttpRequestException
                {
                    StatusCode: HttpStatusCode.BadRequest
                        or HttpStatusCode.NotFound
                        or HttpStatusCode.UnprocessableEntity,
                } => false,
                JsonException or NotSupportedException => false,
                _ => true,
            };
        }

        public static IReadOnlyList<string> OrderForCycle(IReadOnlyList<string> deviceIds, int cycleNumber)
        {
            if (deviceIds.Count <= 1)
            {
                return deviceIds;
            }

            // The uint casts keep the offset non-negative even for a negative cycle number. For
            // example, with devices [a,b,c] and cycle 4, the offset is 1, giving [b,c,a].
            var offset = unchecked((int)((uint)cycleNumber % (uint)deviceIds.Count));
            return deviceIds.Skip(offset).Concat(deviceIds.Take(offset)).ToList();
        }
    }
}
