/*
 * Column kinds with explicit integer values; Regular is 0 and so is the default, and the
 * pseudo-column kinds take values 4 to 11.
 */
namespace Zennemex.Renvevio.Sql.Ast
{
    public enum ColumnType
    {
        Regular = 0,
        IdentityCol = 1,
        RowGuidCol = 2,
        Wildcard = 3,
        PseudoColumnIdentity = 4,
        PseudoColumnRowGuid = 5,
        PseudoColumnAction = 6,
        PseudoColumnCuid = 7,
        PseudoColumnGraphNodeId = 8,
        PseudoColumnGraphEdgeId = 9,
        PseudoColumnGraphFromId = 10,
        PseudoColumnGraphToId = 11
    }
}
