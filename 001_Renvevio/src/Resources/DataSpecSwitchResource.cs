/*
 * Defines a switch data spec: whether its label shows, the values stored for the closed and open
 * positions, a theme, a default state and creator details.
 */
using System;

namespace Renvevio.Resources {
    public class DataSpecSwitchResource {
        public int Id { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }

        public bool State { get; set; }
        public bool ShowLabel { get; set; }

        public string CloseValue { get; set; }
        public string OpenValue { get; set; }

        public int Theme { get; set; }
        public bool Default { get; set; }

        public int CreateUser { get; set; }
        public string Creator { get; set; }
        public DateTime? CreateDate { get; set; }
    }
}
