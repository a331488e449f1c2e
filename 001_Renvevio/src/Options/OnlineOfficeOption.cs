/*
 * Holds the online office settings and saves them to onlineoffice.json. PersistAsync wraps this
 * object in OptionObject so the file has one top-level OnlineOfficeOption key, then passes it to
 * PersistJson from the base class. Null addresses are left out of the file because PersistJson
 * ignores null values.
 */
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace Renvevio.Options
{
    public class OnlineOfficeOption : PersistOptionBase, IPersistOption
    {
        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("serverAddress")]
        public string? ServerAddress { get; set; }

        [JsonProperty("storeAddress")]
        public string? StoreAddress { get; set; }

        /// <summary>
        /// Exists only to give the saved JSON its outer key; a file would look like
        /// {"OnlineOfficeOption": {"active": true, "serverAddress": ...}}.
        /// </summary>
        private class OptionObject
        {
            public OptionObject(OnlineOfficeOption o)
            {
                onlineOfficeOption = o;
            }

            [JsonProperty("OnlineOfficeOption")]
            public OnlineOfficeOption onlineOfficeOption { get; set; }
        }

        /// <summary>
        /// Returns the result of PersistJson: a completed task holding null on success or the
        /// caught exception.
        /// </summary>
        public Task<System.Exception?> PersistAsync()
        {
            return PersistJson("onlineoffice.json", new OptionObject(this));
        }

    }
}
