/*
 * Sets up the sort keys for workflow task records. CreateDate, Note and DealDate map to properties
 * of the same name. Creator maps to CreateUser and Handler maps to DealUser. The base constructor
 * adds Id and Name, so seven keys are accepted, matched without regard to case. Unlike the other
 * mappings this class is public.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    public class WorkFlowTaskEntityMapping : PropertyMapping<WorkFlowTaskResource, WorkFlowTaskEntity>
    {
        public WorkFlowTaskEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["Creator"] =  new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             // The key "Creator" resolves to the CreateUser
                                             // property, as in most of the other tables.
                                             Name = "CreateUser",
                                             Revert = false
                                         },
                                     },
                       ["CreateDate"] = new List<MappedProperty>
                                        {
                                            new MappedProperty
                                            {
                                                Name = "CreateDate",
                                                Revert = false
                                            },
                                        },
                       ["Note"] = new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          Name = "Note",
                                          Revert = false
                                      },
                                  },
                       ["DealDate"]= new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          // DealDate is requested under its own name, while its
                                          // companion user field is requested as "Handler".
                                          Name = "DealDate",
                                          Revert = false
                                      },
                                  },
                       ["Handler"] = new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             // The key "Handler" returns the DealUser property. A
                                             // request sending "DealUser" finds no entry in this
                                             // table.
                                             Name = "DealUser",
                                             Revert = false
                                         },
                                     }
                   })
        {
        }
    }
}
