/*
 * Holds a named classification with its order, an on/off state and its list of
 * ClassificationNodeResource nodes.
 */
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class ClassificationResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public int Seq { get; set; }
        /// <summary>
        /// State reads true unless it is set otherwise.
        /// </summary>
        public bool State { get; set; } = true;
        public IList<ClassificationNodeResource> Nodes { get; set; }
    }
}
