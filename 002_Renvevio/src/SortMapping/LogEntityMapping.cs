/*
 * Sets up the sort keys for log records. UserName, LogDateTime, Address, Operation, ObjectId and
 * ObjectName map to properties of the same name. LogDateTime is the only entry with Revert set to
 * true. The base constructor adds Id and Name, so eight keys are accepted, all matched without
 * regard to case.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class LogEntityMapping : PropertyMapping<LogResource, LogEntity>
    {
        public LogEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["UserName"]=new List<MappedProperty>
                              {
                                  new MappedProperty
                                  {
                                      // UserName is separate from the Name key the base adds, so
                                      // both can be requested independently.
                                      Name = "UserName",
                                      Revert = false
                                  },
                              },
                       ["LogDateTime"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         // This is the only entry in this table flagged Revert
                                         // true. Changing the flag changes how consumers of this
                                         // key treat the timestamp compared with the other keys.
                                         Name = "LogDateTime",
                                         Revert = true
                                     },
                                 },
                       ["Address"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         Name = "Address",
                                         Revert = false
                                     },
                                 },
                       ["Operation"] = new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          Name = "Operation",
                                          Revert = false
                                      },
                                  },
                       ["ObjectId"] = new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             // ObjectId is distinct from the base-supplied Id key,
                                             // and each resolves to its own property.
                                             Name = "ObjectId",
                                             Revert = false
                                         }
                                     },
                       ["ObjectName"]= new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             // ObjectName likewise stays separate from Name; the
                                             // two keys do not overwrite each other.
                                             Name = "ObjectName",
                                             Revert = false
                                         }
                                     }
                   })
        {
        }
    }
}
