/*
 * Sets up the sort keys for user token records. UserId, UserName, CreateDate, RemoteIp and
 * EndPoint map to properties of the same name. The key Expired maps to the ExpireDate property.
 * The base constructor adds Id and Name, so eight keys are accepted, all matched without regard to
 * case; "remoteip" and "RemoteIp" reach the same entry.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class IdentityUserTokenEntityMapping : PropertyMapping<IdentityUserTokenResource, IdentityUserTokenEntity>
    {
        public IdentityUserTokenEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["UserId"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         // UserId and the base-supplied Id are separate keys, each
                                         // resolving to its own property.
                                         Name = "UserId",
                                         Revert = false
                                     },
                                 },
                       ["UserName"] =new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         // UserName is a key of its own and does not interact with
                                         // the Name entry the base adds.
                                         Name = "UserName",
                                         Revert = false
                                     },
                                 },
                       ["CreateDate"]= new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          Name = "CreateDate",
                                          Revert = false
                                      },
                                  },
                       ["RemoteIp"]= new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          Name = "RemoteIp",
                                          Revert = false
                                      },
                                  },
                       ["EndPoint"]= new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          Name = "EndPoint",
                                          Revert = false
                                      },
                                  },
                       ["Expired"]= new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          // The key callers send is "Expired", but the property
                                          // returned is "ExpireDate". A request for "ExpireDate"
                                          // finds no entry here.
                                          Name = "ExpireDate",
                                          Revert = false
                                      },
                                  }
                   })
        {
        }
    }
}
