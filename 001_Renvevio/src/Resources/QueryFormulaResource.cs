/*
 * Describes a query formula: its type, name and timing, top-N and distinct options, cleaning
 * options, up to three sort keys, a filter and source table, a workflow binding, an execution
 * filter, classification settings, its columns and its source tables with relations. Cleaning is
 * stored as two JSON-ignored booleans and exposed to JSON as the single integer Clean.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class QueryFormulaResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }

        public string Name { get; set; }
        public int ApplyTime { get; set; }
        public bool ShowFirstN { get; set; }
        public int TopValue { get; set; }
        public bool Distinct { get; set; }

        /// <summary>
        /// Clean encodes the two flags as 2 for CleanAll, 1 for CleanPart and 0 for neither;
        /// CleanAll is checked first, so if both are true it reads 2.
        /// </summary>
        public int Clean
        {
            get
            {
                return CleanAll ? 2 : CleanPart ? 1 : 0;
            }
            // Any value other than 1 or 2 clears both flags: setting 3 makes both false, so Clean
            // then reads 0.
            set
            {
                CleanAll = value == 2;
                CleanPart = value == 1;
            }
        }

        /// <summary>
        /// Both flags are ignored by Newtonsoft, so Clean is the only cleaning state JSON carries.
        /// </summary>
        [JsonIgnore]
        public bool CleanPart { get; set; }
        [JsonIgnore]
        public bool CleanAll { get; set; }
        public int CleanTiming { get; set; }
        public bool CleanBlank { get; set; }
        public bool Sort { get; set; }
        public bool AutoMatch { get; set; }
        public int? FirstKey { get; set; }
        public string FirstOrderBy { get; set; }
        public int? SecondKey { get; set; }
        public string SecondKeyType { get; set; }
        public int? ThirdKey { get; set; }
        public string ThirdKeyType { get; set; }
        [JsonIgnore]
        public string Filter { get; set; }
        public string RawFilter { get; set; }
        public int? TableId { get; set; }

        public bool State { get; set; }
        public int Seq { get; set; }
        public bool ApplyWorkFlow { get; set; }
        public int? WorkFlowId { get; set; }
        public IList<int> Activities { get; set; }

        public string ExecFilter { get; set; }
        public bool KeepRowCol { get; set; }
        public bool Mobile { get; set; }
        public int From { get; set; }
        public bool Classify { get; set; }
        public string ClassifySet { get; set; }
        public int Delimiter { get; set; }
        public IList<QueryFormulaFieldResource> Columns { get; set; }

        public IList<SourceTableResource> Sources { get; set; }
        public IList<SourceRelationResource> Relations { get; set; }
    }
}
