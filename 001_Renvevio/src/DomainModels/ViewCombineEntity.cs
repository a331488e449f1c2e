using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// A view that unites the rows of several sources and views under one set of columns.
    /// </summary>
    public class ViewCombineEntity : NotificationEntityBase
    {
        /// <summary>
        /// RowState of a removed column or fill (DataRowState.Deleted).
        /// </summary>
        public const int RemovedState = (int)DataRowState.Deleted;

        public int Id { get; set; }
        public string Name { get; set; }
        public string NativeName { get; set; }
        public bool Distinct { get; set; }
        public string ReferenceFields { get; set; }
        public int CreateUser { get; set; }
        public DateTime? CreateDate { get; set; }

        [NotMapped]
        public int Owner { get; set; }
        [NotMapped]
        public string Creator { get; set; }
        [NotMapped]
        public IList<ViewCombineFieldEntity> Columns { get; set; }
        [NotMapped]
        public IList<ViewCombineSourceEntity> Sources { get; set; }
        [NotMapped]
        public IList<ViewCombineFillEntity> Fills { get; set; }
        [NotMapped]
        public IList<ViewEntity> Views { get; set; }
        [NotMapped]
        public int TemplateId { get; set; }
        [NotMapped]
        public IList<DataSheetEntity> DataSheets { get; set; }
        [NotMapped]
        public DataTable DataTable { get; set; }
    }
}
