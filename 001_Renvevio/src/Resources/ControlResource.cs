/*
 * Describes a control rule: owner, name, order and state, an optional workflow binding with
 * activity ids, a filter kept in two string forms, a message, timing, origin and operation codes,
 * the fields it operates on or references, and its source tables with their relations.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class ControlResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public int Seq { get; set; }
        public bool State { get; set; }
        public bool ApplyWorkFlow { get; set; }
        public int? WorkFlowId { get; set; }
        public IList<int> Activities { get; set; }

        public string Filter { get; set; }
        public string RawFilter { get; set; }

        public string Message { get; set; }
        public int ApplyTime { get; set; }
        public int From { get; set; }

        /// <summary>
        /// OperateFields is a single string and OperateField is a collection of id/name/unit items;
        /// they are separate properties and nothing here keeps them in step.
        /// </summary>
        public string OperateFields { get; set; }

        public ICollection<IdNameUnitResource> OperateField { get; set; }

        public int Operation { get; set; }

        public string ReferenceFields { get; set; }

        public IList<SourceTableResource> Sources { get; set; }
        public IList<SourceRelationResource> Relations { get; set; }

    }
}
