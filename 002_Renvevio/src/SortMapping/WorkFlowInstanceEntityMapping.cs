/*
 * Sets up the sort keys for workflow instance records. Id, StartDate, Name, Status, Version,
 * Creator and Note each map to a property of the same name with Revert false. The base constructor
 * then replaces the Id and Name entries with equal copies, so the seven keys stay as given. Keys
 * match without regard to case, so "startdate" and "StartDate" resolve the same way.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class WorkFlowInstanceEntityMapping : PropertyMapping<WorkFlowInstanceResource, WorkFlowInstanceEntity>
    {
        public WorkFlowInstanceEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["Id"] =new List<MappedProperty>
                              {
                                  new MappedProperty
                                  {
                                      // The base constructor replaces this entry after
                                      // construction, so changes made here to its flag or property
                                      // would not last.
                                      Name = "Id",
                                      Revert = false
                                  },
                              },
                       ["StartDate"] =new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          Name = "StartDate",
                                          Revert = false
                                      },
                                  },
                       ["Name"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         // The base constructor also replaces this entry; a
                                         // different property name placed here would be lost.
                                         Name = "Name",
                                         Revert = false
                                     },
                                 },
                       ["Status"] = new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          Name = "Status",
                                          Revert = false
                                      },
                                  },
                       ["Version"] = new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             // Version is an ordinary key here, naming a property
                                             // of the same name.
                                             Name = "Version",
                                             Revert = false
                                         },
                                     },
                       ["Creator"] =  new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             // Here Creator maps to a property called Creator,
                                             // whereas most other tables map the same key to
                                             // CreateUser. The two must not be aligned without
                                             // checking the entity.
                                             Name = "Creator",
                                             Revert = false
                                         },
                                     },
                       ["Note"] =   new List<MappedProperty>
                                       {
                                           new MappedProperty
                                           {
                                               // Note is the last key supplied here. After the base
                                               // runs, the table holds exactly these seven keys.
                                               Name = "Note",
                                               Revert = false
                                           },
                                       }
                   })
        {
        }
    }
}
