/*
 * Describes one node of a classification tree for a field, with its name, order, depth level, a
 * leaf flag and an optional type.
 */
using System;
using System.ComponentModel.DataAnnotations;


namespace Renvevio.Resources
{
    public class NodeClassificationResource
    {
        public int Id { get; set; }
        public int FieldId { get; set; }
        public string Name { get; set; }
        public int Seq { get; set; }
        public int Level { get; set; }
        public bool Leaf { get; set; }
        public int? Type { get; set; }
    }
}
