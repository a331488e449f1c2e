/*
 * Input for adding a template: its Name, Owner, Type, From and StrategyId.
 */
using System;

namespace Renvevio.Resources
{
    public class TemplateAddResource
    {
        public string Name { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public int From { get; set; }
        public int StrategyId { get; set; }
    }
}
