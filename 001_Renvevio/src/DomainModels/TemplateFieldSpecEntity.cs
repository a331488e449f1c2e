/*
 * Holds a field specification tied to a template and a table. Its filter is kept as text, raw text
 * and AST bytes, and its execution condition as condition, expression, parameter and AST.
 * FailText, Mapping, Sources and the two object fields are unmapped, and nothing in this class
 * fills them.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Renvevio.DomainModels;

namespace Renvevio.DomainModels
{
    public class TemplateFieldSpecEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        public int TemplateId { get; set; }

        public int TableId { get; set; }

        public int SpecId { get; set; }

        /// <summary>
        /// 0:规则  1:词典
        /// </summary>
        public int SpecType { get; set; }

        public string SpecFilter { get; set; }

        public string SpecRawFilter { get; set; }

        public byte[] SpecAstFilter { get; set; }

        [NotMapped]
        public object SpecFilterObject { get; set; }

        public string InputFields { get; set; }

        public string ReferenceFields { get; set; }

        public string SpecIdMapping { get; set; }

        public string SpecDisplay { get; set; }

        public bool Single { get; set; }

        public bool Cache { get; set; }

        public string UniqueFields { get; set; }
        
        /// <summary>
        /// Nullable and persisted, while FailText beside it is unmapped.
        /// </summary>
        public int? FailTextId { get; set; }

        [NotMapped]
        public string FailText { get; set; }

        [NotMapped]
        public List<DataFieldSpecEntity> Mapping { get; set; }

        [NotMapped]
        public List<int> Sources { get; set; }
       
        public string ExeCondition { get; set; }
        public string ExeExpression { get; set; }
        public string ExeParam { get; set; }
        public byte[] ExeAst { get; set; }

        [NotMapped]
        public object SpecConditonObject { get; set; }
    }
}
