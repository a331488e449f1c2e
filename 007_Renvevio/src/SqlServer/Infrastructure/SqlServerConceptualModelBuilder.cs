/*
 * Extends the SQL Server conceptual model by registering entity configurations for system catalog
 * and information schema types, each built from the shared DbTypeMapping. It also maps two
 * DbExtendFunctions methods to server-side SQL, so LINQ queries that call them render as a CONVERT
 * call on the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using System.Linq;
using System.Reflection;
using Renvevio.DomainModels;
using Renvevio.DomainModels.Builders;
using Renvevio.Infrastructure;

namespace Renvevio.SqlServer.Infrastructure
{
    public class SqlServerConceptualModelBuilder : ConceptualModelBuilder
    {
        private readonly IRelationalTypeMappingSource _typeMappingSource;

        public SqlServerConceptualModelBuilder(IDbTypeMapping mapping, IRelationalTypeMappingSource typeMappingSource) : base(mapping)
        {
            _typeMappingSource = typeMappingSource;
        }

        protected override void Customize(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new SysColumnEntityConfig(DbTypeMapping));
            modelBuilder.ApplyConfiguration(new SysObjectEntityConfig(DbTypeMapping));
            modelBuilder.ApplyConfiguration(new SysTypeEntityConfig(DbTypeMapping));
            modelBuilder.ApplyConfiguration(new InfoSchemaViewConfig(DbTypeMapping));
            modelBuilder.ApplyConfiguration(new InfoSchemaColumnConfig(DbTypeMapping));
            modelBuilder.ApplyConfiguration(new InfoSchemaTableConfig(DbTypeMapping));

            {
                // The method is found by name through reflection, and the same MethodInfo supplies
                // the return type of the translated expression.
                var method = typeof(DbExtendFunctions).GetMethod("ToDateTimeString");

                modelBuilder.HasDbFunction(method).HasTranslation(args =>
                {
                    // The arguments sit between two raw fragments, so one argument x renders as
                    // CONVERT(VARCHAR(20), x, 120); style 120 yields yyyy-mm-dd hh:mi:ss text, 19
                    // characters, which fits VARCHAR(20).
                    return SqlFunctionExpression.Create("CONVERT",
                           new[] { new SqlFragmentExpression("VARCHAR(20)") }
                              .Concat(args)
                              .Append(new SqlFragmentExpression("120")), method.ReturnType, null);
                });
            }

            {
                var method = typeof(DbExtendFunctions).GetMethod("ToNullDateTimeString");

                // Same translation as above, registered separately because each CLR method needs
                // its own HasDbFunction mapping.
                modelBuilder.HasDbFunction(method).HasTranslation(args =>
                {
                    return SqlFunctionExpression.Create("CONVERT",
                           new[] { new SqlFragmentExpression("VARCHAR(20)") }
                              .Concat(args)
                              .Append(new SqlFragmentExpression("120")), method.ReturnType, null);
                });
            }
        }
    }
}
