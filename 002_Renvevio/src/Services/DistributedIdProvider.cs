/*
 * Generates 64-bit ids built from milliseconds since a configured start year, a datacenter id, a
 * worker id and a 12-bit per-millisecond sequence. The constructor checks the ids against their
 * 5-bit limits and fixes the epoch; NextId then does all its work under one lock, so concurrent
 * callers get distinct ids from one instance. A backwards clock makes NextId throw rather than
 * risk repeating an id.
 */
using System;
using Microsoft.Extensions.Options;
using Renvevio.Interfaces;
using Renvevio.Options;

namespace Renvevio.Services
{
    public class DistributedIdProvider : IDistributedIdProvider
    {
        // 支持的最大机器id，结果是31
        private const long MaxWorkerId = -1L ^ (-1L << 5);
        // 支持的最大机房id，结果是31
        private const long MaxDatacenterId = -1L ^ (-1L << 5);

        // 机器ID向左移12位
        private const int WorkerIdShift = 12;
        // 机房ID向左移17位(12+5)
        private const int DatacenterIdShift = 17;
        // 时间截向左移22位(5+5+12)
        public const int TimestampLeftShift = 22;

        // 生成序列的掩码，这里为4095
        private const long SequenceMask = -1L ^ (-1L << 12);

        public long Sequence
        {
            get => _sequence;
            internal set => _sequence = value;
        }

        private long _sequence;
        private long _lastTimestamp = -1L;
        public readonly DateTime StartDateTime;
        private readonly object _lock = new object();
        public long WorkerId;
        public long DatacenterId;


        public DistributedIdProvider(IOptions<DistributedIdOption> options)
        {
            if (options.Value.WorkerId > MaxWorkerId || options.Value.WorkerId < 0)
            {
                throw new ArgumentException(string.Format("worker Id 必须大于0，且不能大于MaxWorkerId： {0}", MaxWorkerId));
            }

            if (options.Value.DatacenterId > MaxDatacenterId || options.Value.DatacenterId < 0)
            {
                throw new ArgumentException(string.Format("region Id 必须大于0，且不能大于MaxWorkerId： {0}", MaxDatacenterId));
            }

            WorkerId = options.Value.WorkerId;
            DatacenterId = options.Value.DatacenterId;
            _sequence = options.Value.Sequence;
            // StartDate is taken as a year, and the epoch is midnight UTC on 1 January of it, so
            // with 2020 every timestamp counts milliseconds from then.
            StartDateTime = new DateTime(options.Value.StartDate, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        public long NextId()
        {
            lock (_lock)
            {
                var ts = TimeGen();

                // The message reports how many milliseconds the clock has gone back since the last
                // id.
                if (ts < _lastTimestamp)
                    throw new Exception(string.Format("时间戳必须大于上一次生成ID的时间戳.  拒绝为{0}毫秒生成id", _lastTimestamp - ts));

                if (_lastTimestamp == ts)
                {
                    // With the mask 4095, a sequence of 4095 becomes 0, meaning 4096 ids were
                    // issued this millisecond, so generation waits for the next millisecond.
                    _sequence = (_sequence + 1) & SequenceMask;
                    if (_sequence == 0)
                    {
                        ts = TilNextMillis(_lastTimestamp);
                    }
                }
                else
                {
                    // Because _lastTimestamp starts at -1, the first call normally takes this
                    // branch, so the configured starting Sequence is replaced by 0.
                    _sequence = 0;
                }

                _lastTimestamp = ts;

                // Example: ts 1000, datacenter 2, worker 3, sequence 5 gives 4194304000 | 262144 |
                // 12288 | 5 = 4194578437.
                return ((ts) << TimestampLeftShift) | (DatacenterId << DatacenterIdShift) |
                       (WorkerId << WorkerIdShift) | _sequence;
            }
        }

        /// <summary>
        /// Busy-waits, calling TimeGen repeatedly, until the clock passes the given timestamp, and
        /// returns that first later value.
        /// </summary>
        protected long TilNextMillis(long lastTimestamp)
        {
            var ts = TimeGen();
            while (ts <= lastTimestamp)
            {
                ts = TimeGen();
            }

            return ts;
        }

        /// <summary>
        /// Fractional milliseconds are dropped by the cast, so calls within the same millisecond
        /// share a timestamp and differ only in sequence.
        /// </summary>
        protected long TimeGen() => (long)(DateTime.UtcNow - StartDateTime).TotalMilliseconds;
    }
}
