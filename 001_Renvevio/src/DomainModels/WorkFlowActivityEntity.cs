/*
 * Describes one activity as a flat record of stored columns plus several [NotMapped] members that
 * are kept out of the database mapping. MessageSpec, RollbackSpec, User, OpinionTemplate,
 * OpinionArgs and AutoCommand keep their default null or 0 after a load unless other code fills
 * them. Each stored id, such as MessageSpecId, RollbackSpecId or AutoCommandId, sits beside its
 * unmapped object, and nothing in this class keeps the two in step. WorkFlowEntity holds
 * collections of these records in NodeDataArray.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Inherits NotificationEntityBase, but every property here is an auto-property, so setting one
    /// never passes through SetWithNotify as the task and instance entities do.
    /// </summary>
    public class WorkFlowActivityEntity: NotificationEntityBase
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int TemplateId { get; set; }
        public string TemplateName { get; set; }
        public int DealType { get; set; }
        public int ExecRightType { get; set; }
        /// <summary>
        /// RoleId, UserId, OperAreaId, ViewAreaId, NoteAreaId and DefaultAreaId are strings rather
        /// than ints, so they can hold any text, and nothing in this class parses them.
        /// </summary>
        public string RoleId { get; set; }
        public string RoleName { get; set; }
        public int UserIdType { get; set; }
        public string UserId { get; set; }
        public int NameType { get; set; }
        public int OrgType { get; set; }
        public bool SameRole { get; set; }
        public int OperAreaType { get; set; }
        public string OperAreaId { get; set; }
        public string OperAreaName { get; set; }
        public int ViewAreaType { get; set; }
        public string ViewAreaId { get; set; }
        public string ViewAreaName { get; set; }
        public int NoteAreaType { get; set; }
        public string NoteAreaId { get; set; }
        public string NoteAreaName { get; set; }
        public string DefaultAreaId { get; set; }
        public string DefaultAreaValue { get; set; }
        public bool Auto { get; set; }
        public bool ReDo { get; set; }
        public bool Back { get; set; }
        public bool Cancel { get; set; }
        public bool BatchSubmit { get; set; }
        public bool UnPause { get; set; }
        public bool SendSms { get; set; }
        public bool SendEmail { get; set; }
        public bool MsgAlert { get; set; }
        public bool BackMsg { get; set; }
        public bool BackStart { get; set; }
        /// <summary>
        /// AlertDay, AlertUnit and DeadDay are plain ints with no range check, so zero and negative
        /// values are accepted as they are.
        /// </summary>
        public int AlertDay { get; set; }
        public int AlertUnit { get; set; }
        public int DeadDay { get; set; }
        public bool IsUrge { get; set; }
        public bool IsPrompt { get; set; }
        public bool IsMessage { get; set; }
        /// <summary>
        /// MessageSpecId is the stored string, and MessageSpec below it is neither derived from it
        /// nor written back to it here.
        /// </summary>
        public string MessageSpecId { get; set; }
        [NotMapped]
        public WorkFlowActivityAttribute MessageSpec { get; set; }
        public string OpinionTitle { get; set; }
        public string ForwardButton { get; set; }
        public string BackButton { get; set; }
        public string RollbackSpecId { get; set; }
        [NotMapped]
        public WorkFlowActivityAttribute RollbackSpec { get; set; }
        public string Figure { get; set; }
        public string Color { get; set; }
        public string Location { get; set; }
        public string FailMessage { get; set; }

        /// <summary>
        /// The list is not persisted and is null until assigned, so callers must check it before
        /// iterating.
        /// </summary>
        [NotMapped]
        public List<WorkFlowActivityAttribute> User { get; set; }
        public string Illustration { get; set; }
        public int RecordOperateType { get; set; }
        public bool IsTemplate { get; set; }
        public string OpinionId { get; set; }
        /// <summary>
        /// Not stored (no column exists); id of the opinion sheet read by GetWorkFlowOpinionAsync.
        /// </summary>
        [NotMapped]
        public int OpinionTemplate { get; set; }
        /// <summary>
        /// Not stored (no column exists); opinion typeface text, e.g. "Song S12".
        /// </summary>
        [NotMapped]
        public string OpinionArgs { get; set; }
        public string CarbonCopyId { get; set; }
        public string CarbonCopyName { get; set; }
        public int MessageTarget { get; set; }
        public string Formula { get; set; }
        public bool Delete { get; set; }
        public int ForwardOption { get; set; }
        /// <summary>
        /// AutoCommand below is not mapped and stays null even when AutoCommandId is non-zero,
        /// unless some code loads and assigns it.
        /// </summary>
        public int AutoCommandId { get; set; }
        [NotMapped]
        public CommandEntity AutoCommand { get; set; }
    }
}
