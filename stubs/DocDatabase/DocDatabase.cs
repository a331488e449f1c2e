// Stand-in for the document database a submitted workflow task reports its settled record to
// (DocDatabase.RecordSettledIndex in WorkFlowTaskController.Submit). That component is not part of the
// program: this keeps the index in memory, per data source; nothing in the program reads it.
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace WorkApplication.Application.WorkFlow
{
    public static class DocDatabase
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<int, byte>> _settled =
            new ConcurrentDictionary<string, ConcurrentDictionary<int, byte>>();

        public static Task RecordSettledIndex(int recordId, string dataSource)
        {
            _settled.GetOrAdd(dataSource ?? string.Empty, _ => new ConcurrentDictionary<int, byte>())[recordId] = 0;
            return Task.CompletedTask;
        }
    }
}
