/*
 * Holds a sequence counter together with its last update time and a version number.
 */
namespace Renvevio.DomainModels
{
    using System;

    public class UniqueSequence : NotificationEntityBase
    {
        public int Id { get; set; }

        public int Seq { get; set; }

        public DateTime UpdateTime { get; set; }

        public int Version { get; set; }
    }
}
