/*
 * Holds the names of a database function and builds its qualified name with a formatter supplied
 * by the caller.
 */
using System;

namespace Renvevio.DomainModels
{
    public class DbFunctionObject
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string DbName { get; set; }

        public string Schema { get; set; }

        public string AliasName { get; set; }       

        public string DelimitName(Func<string, string, string> func)
        {
            string result;
            // When Schema is blank, DbName is returned unchanged and func is not called. Otherwise
            // func receives DbName first, then Schema.
            if (string.IsNullOrWhiteSpace(Schema))
            {
                result = DbName;
            }
            else
            {
                result = func.Invoke(DbName, Schema);
            }

            return result;
        }
    }
}
