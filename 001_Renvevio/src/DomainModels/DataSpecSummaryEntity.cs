/*
 * A plain auto-property row holding Id, Type, SpecId, Name and Seq, none of which goes through
 * SetWithNotify.
 */
using System;

namespace Renvevio.DomainModels
{
    public class DataSpecSummaryEntity : NotificationEntityBase
    {
        public int Id { get; set; }
        public int Type { get; set; }
        public int SpecId { get; set; }
        public string Name { get; set; }
        public int Seq { get; set; }
    }
}
