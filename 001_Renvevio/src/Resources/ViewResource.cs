using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    /// <summary>
    /// A view over one or more tables: output columns, source tables and their joins. Only
    /// RawFilter travels; the filter is rebuilt from it on the server.
    /// </summary>
    public class ViewResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public string NativeName { get; set; }
        public int Type { get; set; }
        public bool Distinct { get; set; }
        public string RawFilter { get; set; }
        public string ReferenceFields { get; set; }
        public string Creator { get; set; }
        public DateTime CreateDate { get; set; }
        public IList<ViewFieldResource> Columns { get; set; }
        public IList<SourceTableResource> Sources { get; set; }
        public IList<SourceRelationResource> Relations { get; set; }
    }
}
