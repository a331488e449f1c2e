/*
 * A plain, settable record of a command resource. It holds both a Filter and a RawFilter string,
 * plus the owning template's id and name.
 */
using System;

namespace Renvevio.DomainModels
{
    public class CommandResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }

        public int Type { get; set; }

        public string Filter { get; set; }

        public string RawFilter { get; set; }

        public int TemplateId { get; set; }

        public string TemplateName { get; set; }
    }
}
