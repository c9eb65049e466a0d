/*
 * Holds one statistic as a running sum and sample count; reading average returns their mean and
 * zeroes both.
 */
using System.Threading;

namespace ELDERO.Network.Server
{
    class Counter
    {
        public long sum;
        public long count;

        public double average
        {
            // Taken under the lock that Accumulate holds, so the sum and the count come from the same values.
            get
            {
                lock (this)
                {
                    long sum = Interlocked.Exchange(ref this.sum, 0L);
                    long count = Interlocked.Exchange(ref this.count, 0L);

                    // Sum 30 over count 4 gives 7.5; a count of 0 gives 0.0.
                    return count > 0 ? (double)sum / count : 0.0;
                }
            }
        }
    }
}
