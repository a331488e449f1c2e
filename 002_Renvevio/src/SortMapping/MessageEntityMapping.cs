/*
 * Sets up the sort keys for message records. Content, SendTime, Sender and Status map to
 * properties of the same name, and SendTime is the only one flagged Revert true. The base
 * constructor adds Id and Name, which gives six keys, compared without regard to case.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Resources;

namespace Renvevio.SortMapping
{
    internal class MessageEntityMapping : PropertyMapping<MessageResource, MessageEntity>
    {
        public MessageEntityMapping()
            : base(new Dictionary<string, List<MappedProperty>>(System.StringComparer.OrdinalIgnoreCase)
                   {
                       ["Content"]=new List<MappedProperty>
                                 {
                                     new MappedProperty
                                     {
                                         Name = "Content",
                                         Revert = false
                                     },
                                 },
                       ["SendTime"] =new List<MappedProperty>
                                  {
                                      new MappedProperty
                                      {
                                          // Revert is true only for this entry here. Keep it in
                                          // step with the other timestamp mappings that set the
                                          // same flag if they are meant to behave alike.
                                          Name = "SendTime",
                                          Revert = true
                                      },
                                  },
                       ["Sender"] =new List<MappedProperty>
                                    {
                                        new MappedProperty
                                        {
                                            // Sender maps directly to the Sender property, with no
                                            // renaming as in the Creator entries of other tables.
                                            Name = "Sender",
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
                                       }
                   })
        {
        }
    }
}
