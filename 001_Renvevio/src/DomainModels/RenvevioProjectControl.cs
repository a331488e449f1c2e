/*
 * Tracks a project's runtime status: connection, authorization and database checks, a parsed
 * version, collected messages and a numeric project state. EnterTransitionalState is the gate for
 * changing that state and moves it only when the current state and the check flags permit the
 * target. AddStateInformation, by contrast, sets the state directly.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Renvevio.DomainModels
{
    public class RenvevioProjectControl : Annotatable
    {


        private System.Collections.Generic.List<string> _informations;

        /// <summary>
        /// The list is created on first use, so an unused control holds none; Info exposes it
        /// read-only.
        /// </summary>
        private System.Collections.Generic.List<string> Information
        {
            get { return _informations ?? (_informations = new System.Collections.Generic.List<string>()); }
        }

        public string Connection { get; set; }

        public bool EncryptionConnectionPassword { get; set; }

        public bool IsSqlLocalDb { get; set; }

        public IReadOnlyCollection<string> Info => Information;

        public bool ConnectionState { get; set; }

        public bool AuthorizationState { get; set; }

        public int DatabaseState { get; set; }

        public Version Version { get; set; }

        public string DatabaseVersion { get; set; }

        public string DatabaseTraceId { get; set; }

        public string DatabaseOwnerId { get; set; }

        public int State { get; set; }

        public bool Skipped { get; set; }

        /// <summary>
        /// An empty message is not recorded, and each state is changed only when its argument is
        /// supplied.
        /// </summary>
        public void AddStateInformation(string s, ProjectState? projectState = null, DatabaseState? databaseState = null)
        {
            if (!string.IsNullOrEmpty(s))
            {
                Information.Add(s);
            }
            if (projectState.HasValue)
            {
                State = (int)projectState.Value;
            }
            if (databaseState.HasValue)
            {
                DatabaseState = (int)databaseState.Value;
            }
        }

        /// <summary>
        /// Null or empty input leaves Version unchanged. Otherwise a trailing x.y.z is tried first,
        /// so "15.0.2000" gives 15.0.2000, then three trailing single digits, so "v123" gives
        /// 1.2.3. If neither matches, Version is cleared.
        /// </summary>
        public void UpdateVersion(string s)
        {
            if (string.IsNullOrEmpty(s))
                return;
            var reg = new Regex(@"(?<major>\d+)\.(?<minor>\d+)\.(?<build>\d+)$");

            if (!reg.IsMatch(s))
            {
                reg = new Regex(@"(?<major>\d)(?<minor>\d)(?<build>\d)$");
            }

            var m = reg.Match(s);

            if (m != null && m.Success)
            {
                Version = new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
                return;
            }
            Version = null;
        }

        /// <summary>
        /// A faulted prev task records its error and forces Disable. Asking for the current state
        /// returns false without any change.
        /// </summary>
        public bool EnterTransitionalState(ProjectState state, Task prev = null)
        {
            if (prev != null && prev.IsFaulted)
            {
                AddStateInformation(prev.Exception.Message, ProjectState.Disable);
                return false;
            }

            if (State == (int)state)
                return false;

            bool predict = false;


            switch (state)
            {
                case ProjectState.Stop:
                    predict = State != (int)ProjectState.Closing;
                    break;
                // Active and Starting need DatabaseState 1, which is DatabaseState.Normal, plus
                // authorization and a connection.
                case ProjectState.Active:
                    predict = (State == (int)ProjectState.Starting || State == (int)ProjectState.Stop) && DatabaseState == 1 && AuthorizationState && ConnectionState;
                    break;
                case ProjectState.Starting:
                    predict = State == (int)ProjectState.Stop && DatabaseState == 1 && AuthorizationState && ConnectionState;
                    break;
                case ProjectState.Disable:
                    // Disable is refused during Upgrading or Initializing and when the project is
                    // already disabled.
                    predict = State != (int)ProjectState.Upgrading && State != (int)ProjectState.Initializing && State != (int)ProjectState.Disable;
                    break;
                case ProjectState.Closing:
                    predict = State == (int)ProjectState.Active;
                    break;
                // Upgrading and Initializing start only from Stop with a connection. Upgrading
                // needs a low-version database; Initializing needs one that is missing or empty.
                case ProjectState.Upgrading:
                    predict = State == (int)ProjectState.Stop && DatabaseState == (int)Renvevio.DomainModels.DatabaseState.LowVersion && ConnectionState;
                    break;
                case ProjectState.Initializing:
                    predict = State == (int)ProjectState.Stop && (DatabaseState == (int)Renvevio.DomainModels.DatabaseState.NotExist || DatabaseState == (int)Renvevio.DomainModels.DatabaseState.Empty) && ConnectionState;
                    break;
            }
            // Any target not listed leaves predict false, so the state changes only on an allowed
            // move.
            if (predict)
            {
                State = (int)state;
            }
            return predict;
        }

    }
}
