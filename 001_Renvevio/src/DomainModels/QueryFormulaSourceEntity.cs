/*
 * Extends TableSourceEntity with an input binding, kept both as an id string and as a
 * BindingEnvironmentEntity reference.
 */
using Renvevio.DomainModels;

namespace Renvevio.DomainModels
{
    public class QueryFormulaSourceEntity : TableSourceEntity
    {
        public string InputBindingId { get; set; }
        public BindingEnvironmentEntity InputBinding { get; set; }
    }
}
