/*
 * Describes a database connection target and its credentials for JSON exchange, keeping two
 * password fields in step. Equals compares every setting, including the real password.
 * TargetEquals compares only the settings that say where the connection points.
 */
using Newtonsoft.Json;

using System;
using System.Diagnostics.CodeAnalysis;

namespace Renvevio.DomainModels
{
    public class DbConnectionObject : IEquatable<DbConnectionObject>
    {
        private string _password;
        private string _dispPassword;

        [JsonProperty("server")]
        public string Server { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("database")]
        public string Database { get; set; }

        [JsonProperty("userId")]
        public string UserId { get; set; }

        /// <summary>
        /// JSON binds the "password" key here. Assigning through this property copies the same text
        /// into Password, so deserializing sets the real password.
        /// </summary>
        [JsonProperty("password")]
        public string DispPassword { get => _dispPassword; set { _dispPassword = value; _password = value; } }

        /// <summary>
        /// Assigning "abc" gives Password "abc" and DispPassword "***". Assigning null clears both.
        /// </summary>
        [JsonIgnore]
        public string Password { get => _password; set { _password = value; _dispPassword = value != null ? new string('*', value.Length) : null; } }

        [JsonProperty("integrated")]
        public bool Integrated { get; set; }

        [JsonProperty("attachDBFilename")]
        public string AttachDBFilename { get; set; }

        public bool Equals([AllowNull] DbConnectionObject other)
        {
            return this == other || 
                (other != null && Server == other.Server 
                && Port == other.Port 
                && Database == other.Database 
                && UserId == other.UserId 
                && Password == other.Password 
                && Integrated == other.Integrated 
                && AttachDBFilename == other.AttachDBFilename);
        }

        public bool TargetEquals(DbConnectionObject other)
        {
            // Ignores UserId, Password and Integrated, so two logins to the same server, port,
            // database and attached file compare equal.
            return this == other ||
                (other != null && Server == other.Server
                && Port == other.Port
                && Database == other.Database
                && AttachDBFilename == other.AttachDBFilename);
        }
    }
}
