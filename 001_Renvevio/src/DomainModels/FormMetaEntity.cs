/*
 * Filing metadata for a form record: Id, FillUid, FillOrg and an optional FillDate.
 */
using System;

namespace Renvevio.DomainModels
{
    public class FormMetaEntity
    {
        //存储关联的详细表单id
        public int Id { get; set; }

        public int FillUid { get; set; }

        public int FillOrg { get; set; }

        public DateTime? FillDate { get; set; }
    }
}
