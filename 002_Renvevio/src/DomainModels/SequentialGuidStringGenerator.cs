/*
 * EF Core value generator for string keys that builds GUID strings: the first eight bytes come
 * from Guid.NewGuid, and the last eight carry a counter seeded with the current UTC ticks. The
 * counter is incremented atomically for every value, so one generator instance never repeats a
 * counter value.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using System;
using System.Text;
using System.Threading;

namespace Renvevio.DomainModels
{
    public class SequentialGuidStringGenerator : ValueGenerator<string>
    {
        private long _counter = DateTime.UtcNow.Ticks;

        public override string Next(EntityEntry entry)
        {
            var guidBytes = Guid.NewGuid().ToByteArray();
            // Interlocked.Increment gives each call its own counter value, even across threads
            // sharing this instance.
            var counterBytes = BitConverter.GetBytes(Interlocked.Increment(ref _counter));
            // The reversal makes index 0 the low byte on big-endian machines as well, so the
            // placement below is the same everywhere.
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(counterBytes);
            }

            // Guid bytes 8–9 get counter bytes 1 and 0, and bytes 10–15 get counter bytes 7 down
            // to 2, high byte first.
            guidBytes[8] = counterBytes[1];
            guidBytes[9] = counterBytes[0];
            guidBytes[10] = counterBytes[7];
            guidBytes[11] = counterBytes[6];
            guidBytes[12] = counterBytes[5];
            guidBytes[13] = counterBytes[4];
            guidBytes[14] = counterBytes[3];
            guidBytes[15] = counterBytes[2];

            return new Guid(guidBytes).ToString();
        }

        /// <summary>
        /// False marks the values as permanent keys that are saved as generated.
        /// </summary>
        public override bool GeneratesTemporaryValues => false;
    }
}
