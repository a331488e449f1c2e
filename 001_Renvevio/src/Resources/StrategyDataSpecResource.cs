/*
 * Describes a data spec within a strategy: name and order, index and spec ids, type and format
 * codes, a single flag, prefix, placeholder, padding and text style.
 */
using System;

namespace Renvevio.Resources
{
    public class StrategyDataSpecResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public int Seq { get; set; }
        public string IndexId { get; set; }
        public int SpecId { get; set; }
        public int Type { get; set; }
        public int Format { get; set; }
        public bool Single { get; set; }
        public string Prefix { get; set; }
        public string Placeholder { get; set; }
        public int Padding { get; set; }
        public string TextStyle { get; set; }
    }
}
