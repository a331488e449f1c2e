/*
 * Describes an email rule of a template: when it applies, editing and report attachment options, a
 * filter, Address and Copy lists as IdNameUnitResource items, subject and body, an input parameter
 * string, and the workflow Activities and timing it is tied to.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class TemplateEmailResource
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

        /// <summary>
        /// Filter, Subject and Body are skipped by Json.NET; only their Raw counterparts cross the
        /// wire, so the plain ones are never set from JSON.
        /// </summary>
        [JsonIgnore]
        public string Filter { get; set; }
        public string RawFilter { get; set; }
        public List<IdNameUnitResource> Address { get; set; }
        public List<IdNameUnitResource> Copy { get; set; }
        [JsonIgnore]
        public string Subject { get; set; }
        public string RawSubject { get; set; }
        [JsonIgnore]
        public string Body { get; set; }
        public string RawBody { get; set; }
        public int From { get; set; }
        public string InputParam { get; set; }
        public IList<int> Activities { get; set; }
        public int WorkFlowTiming { get; set; }
    }
}
