/*
 * Produces normalized names for tables, views, columns and ranges, and native names from a
 * DefinedColumn. It also produces scheduler, temporary-table, primary-key, alternate-key and index
 * names. Several overloads take an int type and int id pair instead of an object.
 */
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface IObjectNameGenerator
    {
        string GenerateNormalizedTableName<T>(T value) where T : class;
        string GenerateNormalizedViewName<T>(T value) where T : class;

        string GenerateNormalizedTableName(int type,int id);
        string GenerateNormalizedColumnName(int type,int id);
        string GenerateNormalizedTableRange(int type, int id);
        string GenerateNormalizedColumnRange(int type,int id);

        string GenerateNativedName(DefinedColumn column);
        string GenerateNormalizedColumnName(DefinedColumn column);

        string GenerateSchedulerName(string providedName);
        string GenerateTempTableName();

        string GeneratePrimaryKeyName(string table);
        /// <summary>
        /// Unlike the primary-key and index names, this takes two ints, a table and a column,
        /// rather than a table name string.
        /// </summary>
        string GenerateAlterKeyName(int table,int column);
        string GenerateRidIndexName(string table);
        string  GenerateOidIndexName(string table);
    }
}
