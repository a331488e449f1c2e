/*
 * Lists a query formula in brief by id, owner, name, type code, order and state.
 */
using System;

namespace Renvevio.Resources
{
    public class ShortQueryFormulaResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int Seq { get; set; }
        public bool State { get; set; }
    }
}
