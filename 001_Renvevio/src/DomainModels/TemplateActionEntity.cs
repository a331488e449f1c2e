/*
 * Holds a template action's settings plus its nodes. Nodes is excluded from database mapping, so
 * it is not stored with the action and stays null until assigned.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class TemplateActionEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public bool State { get; set; }

        public bool Reserve { get; set; }

        public string Name { get; set; }

        public string Alias { get; set; }

        public int ApplyTiming { get; set; }

        public bool Batch { get; set; }

        public int Seq { get; set; }


        [NotMapped]
        public List<TemplateActionNodeEntity> Nodes { get; set; }

        public int Position { get; set; }
        public string Style { get; set; }
    }
}
