using System.Data;

namespace WorkApplication.Application.WorkFlow
{
    /// <summary>
    /// Checks on the tables a workflow query gives.
    /// </summary>
    public static class DataTableExtensions
    {
        public static bool IsNullOrEmpty(this DataTable table)
        {
            return table == null || table.Rows.Count == 0;
        }
    }
}
