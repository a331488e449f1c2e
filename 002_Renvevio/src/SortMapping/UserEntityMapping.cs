/*
 * Sets up the sort keys for user records. LoginName, DeptName, Mobile, Email and State each map to
 * a property of the same name with Revert false. The base constructor adds Id and Name, so seven
 * keys are accepted, matched without regard to case; "email" and "Email" reach the same entry.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class UserEntityMapping : PropertyMapping<UserResource, UserEntity>
    {
        public UserEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["LoginName"]=new List<MappedProperty>
                              {
                                  new MappedProperty
                                  {
                                      // LoginName and the base-supplied Name are different keys
                                      // and resolve to different properties.
                                      Name = "LoginName",
                                      Revert = false
                                  },
                              },
                       ["DeptName"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         // DeptName is taken as a flat property name. No nested
                                         // path is built here, so the resolver receives exactly
                                         // "DeptName".
                                         Name = "DeptName",
                                         Revert = false
                                     },
                                 },
                       ["Mobile"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         Name = "Mobile",
                                         Revert = false
                                     },
                                 },
                       ["Email"] =  new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          Name = "Email",
                                          Revert = false
                                      },
                                  },
                       ["State"] =  new List<MappedProperty>
                                     {
                                         new MappedProperty
                                         {
                                             // State is the last key supplied here. Every entry in
                                             // this table passes the key through unchanged as the
                                             // property name.
                                             Name = "State",
                                             Revert = false
                                         },
                                     }
                   })
        {
        }
    }
}
