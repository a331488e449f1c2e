/*
 * Holds an e-mail template's settings. Recipients, copy recipients, subject and body each sit
 * beside unmapped companions, and the filter, subject and body also keep raw text and AST bytes.
 * Unlike the query, connection and hyperlink entities, it does not override ExpressionInfo, so no
 * adapter here maps its AST fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class TemplateEmailEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public string Name { get; set; }

        public bool State { get; set; }

        public int Seq { get; set; }

        public int ApplyTime { get; set; }

        public bool Edit { get; set; }

        public int EditOption { get; set; }

        public bool AddReport { get; set; }

        public int FileType { get; set; }

        public string ContentArea { get; set; }

        public int CreateUser { get; set; }

        public DateTime CreateDate { get; set; }

        public string Filter { get; set; }

        public string RawFilter { get; set; }

        public byte[] AstFilter { get; set; }

        public string Address { get; set; }
        /// <summary>
        /// Unmapped list beside the persisted Address string. Nothing in this class keeps the two
        /// in step, and CopyName pairs with Copy the same way.
        /// </summary>
        [NotMapped]
        public List<IdNameUnitEntity> AddressName { get; set; }

        public string Copy { get; set; }
        [NotMapped]
        public List<IdNameUnitEntity> CopyName { get; set; }

        public string Subject { get; set; }

        public string RawSubject { get; set; }

        public byte[] AstSubject { get; set; }

        /// <summary>
        /// Typed as object and unmapped, so it is not stored and callers must cast it; the same
        /// holds for ObjectBody and the four Expression objects.
        /// </summary>
        [NotMapped]
        public object ObjectSubject { get; set; }

        public string Body { get; set; }
        public string RawBody { get; set; }
        public byte[] AstBody { get; set; }

        [NotMapped]
        public object ObjectBody { get; set; }


        public byte[] AstQuery { get; set; }

        public string InputParam { get; set; }

        public string ReferenceFields { get; set; }

        [NotMapped]
        public object ExpressionWhereObject { get; set; }

        [NotMapped]
        public object ExpressionHavingObject { get; set; }

        [NotMapped]
        public object ExpressionFromObject { get; set; }

        [NotMapped]
        public object ExpressionQueryObject { get; set; }
        public string ActivityIdList { get; set; }
        public int WorkFlowTiming { get; set; }
    }
}
