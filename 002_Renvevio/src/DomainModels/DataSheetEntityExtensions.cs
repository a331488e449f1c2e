
/*
 * Returns MappingName, or TableName only when MappingName is null; an empty MappingName is still
 * returned.
 */
namespace Renvevio.DomainModels
{
    public static class DataSheetEntityExtensions
    {
        public static string TableName(this DataSheetEntity entity)
        {
            return entity.MappingName ?? entity.TableName;
        }
    }
}
