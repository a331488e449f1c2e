/*
 * Describes a template with its Children as DataSheetResource items, its category path, and column
 * switches: AddColumn, AddMultiColumn, DelColumn and the BInformant through BRid flags.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class TemplateResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public bool State { get; set; }
        public IList<DataSheetResource> Children { get; set; }
        public bool AddColumn { get; set; }
        public bool BInformant { get; set; }
        public bool BDepartment { get; set; }
        public bool BLastEditUser { get; set; }
        public bool BLastEditDate { get; set; }
        public bool BFillInData { get; set; }
        public bool BRid { get; set; }
        public IList<int> CategoryPath { get; set; }
        /// <summary>
        /// AddMultiColumn and DelColumn start true, while AddColumn and the B flags start false,
        /// when a body omits them.
        /// </summary>
        public bool AddMultiColumn { get; set; } = true;
        public bool DelColumn { get; set; } = true;
    }
}
