/*
 * Turns a current database connection into a NameValueCollection of scheduler settings.
 */
using System.Collections.Specialized;

namespace Renvevio.Interfaces
{
    public interface ISchedulerGenerationHelper
    {
        NameValueCollection GenerateConfig(ICurrentDbConnection connection);
    }
}
