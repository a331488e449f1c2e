/*
 * Configures the EF Core model for Oracle. It applies entity configurations for the user schema
 * views, tables, objects, arguments and columns, each built with the shared DbTypeMapping. It also
 * maps two DbExtendFunctions methods to a SQL CAST so LINQ calls to them are translated into
 * server-side SQL instead of running on the client.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Renvevio.Infrastructure;
using Renvevio.DomainModels.Builders;

namespace Renvevio.Oracle.Infrastructure
{
    public class OracleConceptualModelBuilder : ConceptualModelBuilder
    {
        #region Private Fields

        private readonly IRelationalTypeMappingSource _typeMappingSource;

        #endregion


        #region Public Constructors

        public OracleConceptualModelBuilder(IDbTypeMapping mapping, IRelationalTypeMappingSource typeMappingSource)
            : base(mapping)
        {
            _typeMappingSource = typeMappingSource;
        }
        #endregion


        #region Overriden Methods

        protected override void Customize(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new InfoSchemaUserViewConfig(this.DbTypeMapping));
            modelBuilder.ApplyConfiguration(new InfoSchemaUserObjectConfig(this.DbTypeMapping));
            modelBuilder.ApplyConfiguration(new InfoSchemaUserArgumentConfig(this.DbTypeMapping));
            modelBuilder.ApplyConfiguration(new InfoSchemaUserColumnConfig(this.DbTypeMapping));
            modelBuilder.ApplyConfiguration(new InfoSchemaUserTableConfig(this.DbTypeMapping));

            // The method is found by name through reflection, and HasDbFunction registers it with
            // the model.
            var ToDateTimeStringMethod = typeof(DbExtendFunctions).GetMethod(nameof(DbExtendFunctions.ToDateTimeString));
            // The translation appends the SQL fragments AS and DATE to the call's arguments and
            // passes them all to a CAST function; an argument x becomes CAST with x, AS, DATE. The
            // result is typed as the method's return type, and no type mapping is given.
            modelBuilder.HasDbFunction(ToDateTimeStringMethod)
                .HasTranslation(args => ((SqlExpression)SqlFunctionExpression.Create("CAST",
                    args.Append(new SqlFragmentExpression("AS")).
                 Append(new SqlFragmentExpression("DATE")),
                    ToDateTimeStringMethod.ReturnType, null)));

            // The nullable variant gets the same translation, so both methods produce the same SQL
            // form.
            var ToNullDateTimeStringMethod = typeof(DbExtendFunctions).GetMethod(nameof(DbExtendFunctions.ToNullDateTimeString));
            modelBuilder.HasDbFunction(ToNullDateTimeStringMethod)
                .HasTranslation(args => ((SqlExpression)SqlFunctionExpression.Create("CAST",
                    args.Append(new SqlFragmentExpression("AS")).
                 Append(new SqlFragmentExpression("DATE")),
                    ToNullDateTimeStringMethod.ReturnType, null)));
        }

        #endregion

    }
}
