/*
 * Full attribute set of a template as sent to and from the client: row-editing switches, upload,
 * PDF and hidden-field options, optional work, add, view, edit and display modes, creator and edit
 * stamps, category path, mutable names, and the ids and display names of system fields. Several
 * properties carry a JsonProperty name that differs from the C# name, so JSON keys and code must
 * be matched through those attributes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class TemplateAttributeResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public bool State { get; set; }
        public bool AddRow { get; set; }
        public bool DelRow { get; set; }
        public bool Zero { get; set; }
        public int ScrollBar { get; set; }
        public string PdfOption { get; set; }
        public int UploadMode { get; set; }
        public string HideFields { get; set; }
        /// <summary>
        /// These modes are int?, so a body that omits them leaves null rather than 0, and code
        /// reading them must handle null.
        /// </summary>
        public int? WorkMode { get; set; }
        public int? AddMode { get; set; }
        public int? ViewMode { get; set; }
        public int? EditMode { get; set; }
        public int? DisplayMode { get; set; }
        public int EnterOption { get; set; }
        /// <summary>
        /// In JSON, Version is read and written as formulaMode, and the six bool switches below as
        /// columnFillUid, columnFillOid, columnModUid, columnModDate, columnFillDate and columnId;
        /// a body using the C# names will not bind to them.
        /// </summary>
        [JsonProperty("formulaMode")]
        public int Version { get; set; }
        [JsonProperty("columnFillUid")]
        public bool Informant { get; set; }
        [JsonProperty("columnFillOid")]
        public bool Department { get; set; }
        [JsonProperty("columnModUid")]
        public bool LastEditUser { get; set; }
        [JsonProperty("columnModDate")]
        public bool LastEditDate { get; set; }
        [JsonProperty("columnFillDate")]
        public bool FillInData { get; set; }
        [JsonProperty("columnId")]
        public bool Rid { get; set; }
        public bool Hide { get; set; }
        public string Editor { get; set; }
        public string Creator { get; set; }
        public DateTime? LastModDate { get; set; }
        public DateTime? CreateDate { get; set; }
        public IList<int> CategoryPath { get; set; }
        public int StrategyId { get; set; }
        public IList<MutableNameResource> MutableNames { get; set; }
        /// <summary>
        /// Display names of the record id, department and last-editor fields.
        /// </summary>
        public string RidDisplayName { get; set; }
        public string DepartmentDisplayName { get; set; }
        public string LastEditUserDisplayName { get; set; }
        /// <summary>
        /// Ids of the template's system fields (form, add and delete record, start date and
        /// time, end time); 0 when the template has none.
        /// </summary>
        public int FormFieldId { get; set; }
        public int AddRecordFieldId { get; set; }
        public int DeleteRecordFieldId { get; set; }
        public int StartDateFieldId { get; set; }
        public int StartTimeFieldId { get; set; }
        public int EndTimeFieldId { get; set; }
    }
}
