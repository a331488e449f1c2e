/*
 * Short form of a write formula: Owner, Name, Type, Seq and an on/off State.
 */
using System;

namespace Renvevio.Resources
{
    public class ShortWriteFormulaResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int Seq { get; set; }
        public bool State { get; set; }
    }
}
