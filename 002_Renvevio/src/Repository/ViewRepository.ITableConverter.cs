/*
 * A private nested contract of ViewRepository that turns a DataTable into an object.
 */
using System.Data;

namespace Renvevio.Repository
{
    internal partial class ViewRepository
    {
        private interface ITableConverter
        {
            object Convert(DataTable table);
        }
    }
}
