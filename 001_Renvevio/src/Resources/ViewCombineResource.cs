using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    /// <summary>
    /// A view combining several views and source tables into one set of output columns. Each
    /// source table fills the columns through its Fills.
    /// </summary>
    public class ViewCombineResource
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string NativeName { get; set; }
        public bool Distinct { get; set; }
        public string ReferenceFields { get; set; }
        public string Creator { get; set; }
        public DateTime CreateDate { get; set; }
        public IList<ViewCombineFieldResource> Columns { get; set; }
        public IList<ViewResource> Views { get; set; }
        public IList<ViewCombineSourceResource> Sources { get; set; }
        public IList<ViewCombineFillResource> Fills { get; set; }
    }
}
