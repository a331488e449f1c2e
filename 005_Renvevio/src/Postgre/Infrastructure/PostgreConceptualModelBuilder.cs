/*
 * Registers five entity configurations for the information schema views, each given the same
 * DbTypeMapping. It then maps two DbExtendFunctions methods to PostgreSQL to_char, appending a
 * fixed format as the last argument. The date-to-text helpers therefore translate in queries
 * instead of failing as unmappable calls.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Renvevio.DomainModels.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.Postgre.Infrastructure
{
    /// <summary>
    /// Adds the PostgreSQL information schema views to the model and maps the date-to-text
    /// helper functions to to_char.
    /// </summary>
    public class PostgreConceptualModelBuilder : ConceptualModelBuilder
    {
        public PostgreConceptualModelBuilder(IDbTypeMapping mapping) : base(mapping)
        {
        }

        protected override void Customize(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new InfoSchemaViewConfig(DbTypeMapping));
            modelBuilder.ApplyConfiguration(new InfoSchemaColumnConfig(DbTypeMapping));
            modelBuilder.ApplyConfiguration(new InfoSchemaTableConfig(DbTypeMapping));
            modelBuilder.ApplyConfiguration(new InfoSchemaRoutineConfig(DbTypeMapping));
            modelBuilder.ApplyConfiguration(new InfoSchemaParameterConfig(DbTypeMapping));

            // to_char(value, 'YYYY-MM-DD HH24:MI:SS'), for example 2020-01-31 13:05:09.
            foreach (var name in new[] { nameof(DbExtendFunctions.ToDateTimeString), nameof(DbExtendFunctions.ToNullDateTimeString) })
            {
                // GetMethod(string) throws when a name matches more than one public overload, so
                // each of these names must stay unique on DbExtendFunctions.
                var method = typeof(DbExtendFunctions).GetMethod(name);

                // The call's own arguments come first and the format follows as a verbatim SQL
                // fragment, not a parameter; the result takes the helper's CLR return type, and no
                // type mapping is given.
                modelBuilder.HasDbFunction(method).HasTranslation(args =>
                    SqlFunctionExpression.Create("to_char",
                        args.Append(new SqlFragmentExpression("'YYYY-MM-DD HH24:MI:SS'")), method.ReturnType, null));
            }
        }
    }
}
