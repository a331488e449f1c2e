/*
 * Describes a project for JSON. It holds stored settings such as id, key, name and connection,
 * plus runtime status read through from a lazily created RenvevioProjectControl. Projects compare
 * equal by reference or by case-insensitive Key.
 */
using System;
using Newtonsoft.Json;

namespace Renvevio.DomainModels
{
    public class RenvevioProject : IEquatable<RenvevioProject>
    {
        public RenvevioProject()
        {

        }
        public RenvevioProject(string id, DbConnectionObject connection)
        {
            Id = id;
            Connection = connection;
        }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("seq")]
        public int Seq { get; set; }

        [JsonProperty("databaseType")]
        public int DatabaseType { get; set; }

        [JsonProperty("connection")]
        public DbConnectionObject Connection { get; set; }

        /// <summary>
        /// These status getters read through _control and stay null, or false, until Control has
        /// been accessed once.
        /// </summary>
        [JsonProperty("state")]
        public int? State => _control?.State;

        [JsonProperty("authorizationState")]
        public bool Authorization => _control?.AuthorizationState ?? false;

        [JsonProperty("databaseState")]
        public int? DatabaseState => _control?.DatabaseState;

        [JsonProperty("databaseVersion")]
        public string DatabaseVersion => _control?.DatabaseVersion;

        [JsonProperty("version")]
        public Version Version => _control?.Version;

        [JsonProperty("info")]
        public System.Collections.Generic.IReadOnlyCollection<string> Info => _control?.Info;

        private RenvevioProjectControl _control;

        /// <summary>
        /// Created on first access and reused afterwards; it is not serialized itself, though the
        /// status getters above expose its values.
        /// </summary>
        [JsonIgnore]
        public RenvevioProjectControl Control => _control ?? (_control = new RenvevioProjectControl());

        [JsonIgnore]
        public string Error { get; set; }

        [JsonIgnore]
        public int RowState { get; set; }

        /// <summary>
        /// Matches when both are the same instance or when their Keys are equal ignoring case, so
        /// "ABC" and "abc" are equal.
        /// </summary>
        public bool Equals(RenvevioProject other)
        {
            return this == other || string.Compare(Key, other?.Key, true) == 0;
        }
    }
}
