/*
 * Holds one node of a template action, with its condition kept as both Condition and RawCondition
 * text, plus an unmapped parameter list.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    //执行动作的模板节点
    public class TemplateActionNodeEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public int Type { get; set; }

        public int? ActionId { get; set; }

        public string ActionName { get; set; }

        public string Condition { get; set; }

        public string RawCondition { get; set; }

        public string Tooltip { get; set; }

        public string NonExecTip { get; set; }

        public int Seq { get; set; }

        public string Setting { get; set; }


        /// <summary>
        /// Not stored in the database. It starts at 2 for every new instance, not 0.
        /// </summary>
        [NotMapped]
        public int RowState { get; set; } = 2;

        [NotMapped]
        public List<TemplateActionNodeParamEntity> Parameters { get; set; }
    }
}
