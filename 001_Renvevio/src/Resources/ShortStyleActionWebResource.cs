/*
 * Carries a style action with its timing, expression and referenced fields, a workflow binding
 * with activity ids, an origin field with head and tail offsets, a direction, an action code and a
 * mobile field.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class ShortStyleActionWebResource
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Seq { get; set; }
        public int Timing { get; set; }
        public string Expression { get; set; }
        public string ReferenceFields { get; set; }
        public bool ApplyWorkFlow { get; set; }
        public int? WorkFlowId { get; set; }
        public IList<int> Activities { get; set; }

        public int OriginField { get; set; }
        public int HeadOffset { get; set; }
        public int TailOffset { get; set; }
        public int Direction { get; set; }
        public int Action { get; set; }
        public string MobileField { get; set; }
    }
}
