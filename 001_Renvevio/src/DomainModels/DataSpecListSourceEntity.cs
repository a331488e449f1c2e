/*
 * Source row of a list specification, adding nothing to its base source type.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class DataSpecListSourceEntity : TableSourceEntity
    {
    }
}
