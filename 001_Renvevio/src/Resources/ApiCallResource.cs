using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    /// <summary>
    /// One call of an API server, with its parameters, the mapping of its result onto form
    /// fields and its collection schedule.
    /// </summary>
    public class ApiCallResource
    {
        public long Id { get; set; }
        public long Owner { get; set; }
        public string Name { get; set; }
        public bool State { get; set; }
        public int Type { get; set; }
        public string Method { get; set; }
        public string RequestUri { get; set; }
        public int ExpiresIn { get; set; }
        public string TokenPath { get; set; }
        public int TemplateId { get; set; }
        public int SheetId { get; set; }
        public bool AutoCollection { get; set; }
        public int CollectionType { get; set; }
        public string CronExpression { get; set; }
        public int CollectionFrequencyType { get; set; }
        public int RepeatType { get; set; }
        public DateTime StartTime { get; set; }
        public IList<ApiCallParameterResource> Parameters { get; set; }
        public IList<ApiCallMappingResource> Mappings { get; set; }
    }
}
