using System.Collections.Generic;
using System.Data;
using System.Linq;
using Renvevio.DomainModels;

namespace WebApplication.Controllers
{
    /// <summary>
    /// Helpers the template and sheet routes share.
    /// </summary>
    public static class TemplateController
    {
        /// <summary>
        /// Gives the added and changed fields of the sheets the storage type their base type stands for
        /// (as DataFieldBuilder does for the reserved fields).
        /// </summary>
        public static void FixDataFieldAttributes(IEnumerable<DataSheetEntity> sheets)
        {
            foreach (var field in sheets.Where(e => e?.Children != null).SelectMany(e => e.Children)
                .Where(e => e.RowState == RowState.Added || e.RowState == RowState.Modified))
            {
                switch ((DataFieldType)field.BaseType)
                {
                    case DataFieldType.Integer:
                        field.DbType = (int)DbType.Int32;
                        break;
                    case DataFieldType.Numeric:
                    case DataFieldType.Decimal:
                        field.DbType = (int)DbType.Decimal;
                        break;
                    case DataFieldType.Datetime:
                        field.DbType = (int)DbType.DateTime;
                        break;
                    case DataFieldType.Boolean:
                        field.DbType = (int)DbType.Boolean;
                        break;
                    default:
                        field.DbType = (int)DbType.String;
                        break;
                }
            }
        }
    }
}
