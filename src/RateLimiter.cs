/*
 * Counts granted requests in a sliding time window and allows a new one only while fewer than
 * maxRequests fall inside it.
 */
using System;
using System.Collections.Generic;

namespace vPilot_PrineZa
{
    internal class RateLimiter
    {
        private readonly int maxRequests;
        private readonly TimeSpan window;
        private readonly Queue<DateTime> timestamps = new Queue<DateTime>();

        public RateLimiter(int maxRequests, TimeSpan window)
        {
            this.maxRequests = maxRequests;
            this.window = window;
        }

        public bool TryAcquire()
        {
            DateTime now = DateTime.UtcNow;

            // Take 10 per 60 s with grants at 0–9 s: a call at 30 s is refused, and at 60.5 s the
            // 0 s entry is dropped and the call granted. Refused calls record nothing.
            while (timestamps.Count > 0 && now - timestamps.Peek() > window)
            {
                timestamps.Dequeue();
            }

            if (timestamps.Count >= maxRequests)
            {
                return false;
            }

            timestamps.Enqueue(now);
            return true;
        }
    }
}
