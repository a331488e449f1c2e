/*
 * Gives each instance a fixed application id built from the UTC time at which it was constructed,
 * cut down to whole seconds.
 */
using System;
using System.Globalization;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    internal sealed class AppContext : IAppContext
    {
        private const string Format = "yyyyMMddHHmmss";

        public AppContext()
        {
            var nowLocal = DateTime.UtcNow;
            // Rebuilding the value from its parts drops milliseconds and ticks, so the id has
            // exactly fourteen digits, year through second. Two instances created within the same
            // second therefore get the same id.
            var nowLocalWithoutMilliseconds = new DateTime(nowLocal.Year, nowLocal.Month, nowLocal.Day,
                                                           nowLocal.Hour, nowLocal.Minute, nowLocal.Second);
            this.AppId = nowLocalWithoutMilliseconds.ToString(Format, CultureInfo.InvariantCulture);
        }

        public string AppId { get; }
    }
}
