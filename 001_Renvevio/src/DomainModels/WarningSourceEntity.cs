/*
 * Warning-specific source type with no members of its own; everything comes from
 * TableSourceEntity.
 */
namespace Renvevio.DomainModels
{
    public class WarningSourceEntity : TableSourceEntity
    {

    }
}
