/*
 * One field mapping of a template connection: an optional FromField to a required DestField with
 * its type and name, ordered by Seq; RowState starts at 2 unless sent.
 */
using Newtonsoft.Json;
using System;

namespace Renvevio.Resources
{
    public class TemplateConnectNodeResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Type { get; set; }
        public int? FromField { get; set; }
        public int DestField { get; set; }
        public int DestFieldType { get; set; }
        public string DestFieldName { get; set; }
        public int Seq { get; set; }
        public int RowState { get; set; } = 2;
    }
}
