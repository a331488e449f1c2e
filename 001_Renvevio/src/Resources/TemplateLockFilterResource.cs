/*
 * Holds a template's lock filter; only RawLockFilter is serialized, LockFilter is skipped.
 */
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class TemplateLockFilterResource
    {
        public int Id { get; set; }
        [JsonIgnore]
        public string LockFilter { get; set; }
        public string RawLockFilter { get; set; }
    }
}
