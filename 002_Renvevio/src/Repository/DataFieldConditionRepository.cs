/*
 * Stores and maintains filter conditions owned by a data field, each kept both as text and as
 * parsed WHERE/HAVING syntax trees. ParseEntityAsync splits the text, parses and resolves each
 * part against the template's sheets and fields, and attaches an expression context to the entity.
 * BuildExpression and CheckFieldConditionCommand later read that context back through
 * entity.Attribute. Adding and updating run BuildExpression to regenerate the stored command text
 * and referenced-column JSON, while adding and deleting also rewrite the owning field's CondId.
 * ReverseEntityAsync turns the trees back into text, and UpdateFieldConditionSeq renumbers the
 * conditions of one owner around a moved item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

using Zennemex.Renvevio.Sql.Ast;

using Renvevio.Options;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Services;

namespace Renvevio.Repository
{
    internal class DataFieldConditionRepository : RepositoryBase,
        IDataFieldConditionRepository
    {
        /// <summary>
        /// Supplies the localized error messages that ParseEntityAsync returns when parsing or name
        /// resolution fails.
        /// </summary>
        private readonly IStringLocalizer _localizer;
        /// <summary>
        /// Provides the parser, resolver, translator and corrector that every expression step in
        /// this repository goes through.
        /// </summary>
        private readonly ISqlAbstractSyntaxTree _sqlAbstractSyntaxTree;

        public DataFieldConditionRepository(ILogger<DataFieldConditionRepository> logger,
            IDbContextProvider provider,
            IStringLocalizer localizer,
            ISqlAbstractSyntaxTree sqlAbstractSyntaxTree) : base(logger, provider)
        {
            _localizer = localizer;
            _sqlAbstractSyntaxTree = sqlAbstractSyntaxTree;
        }

        /// <summary>
        /// Returns null when no row has this id. AsNoTracking means changes made to the result are
        /// not picked up by the context unless it is attached again.
        /// </summary>
        public async Task<DataFieldConditionEntity> GetFieldCondition(int id)
        {
            return await CurrentContext.Set<DataFieldConditionEntity>()
                .AsNoTracking()
                .Where(e => e.Id == id)
                .OrderBy(e => e.Seq)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Assigns a fresh id from a generator that reserves one value, and appends the condition
        /// at the end of its owner's sequence. The expression must already be parsed, because
        /// BuildExpression reads the entity's package and attached context.
        /// </summary>
        public async Task AddFieldCondition(DataFieldConditionEntity entity)
        {
            entity.Id = await CreateGenerator<DataFieldConditionEntity>(1).NextAsync();
            // The nullable cast makes MaxAsync yield null for an owner with no conditions, so the
            // first condition gets -1 + 1 = 0. With existing Seq values 0, 1 and 2 the new one
            // gets 3.
            entity.Seq = (await CurrentContext.Set<DataFieldConditionEntity>()
                .Where(e => e.Owner == entity.Owner)
                .MaxAsync(e => (int?)e.Seq) ?? -1) + 1;

            BuildExpression(entity);

            await AddAsync(entity);

            var count = await EntityQuery<DataFieldConditionEntity>()
                .Where(e => e.Owner == entity.Owner)
                .CountAsync();

            // A stub DataFieldEntity holding only the key and CondId is attached, and only CondId
            // is flagged as modified, so that column alone is written for the owning field. For
            // example, a count of 2 sets CondId to 3.
            var field = new DataFieldEntity()
            {
                Id = entity.Owner,
                CondId = count + 1,
            };
            DbContextProvider.Context.Entry(field)
                .Property(e => e.CondId).IsModified = true;
        }

        /// <summary>
        /// Removes the condition and writes a reduced CondId onto the owning field through the same
        /// stub-entity pattern used in AddFieldCondition. The remaining conditions keep their Seq
        /// values; they are not renumbered here.
        /// </summary>
        public async Task DeleteFieldCondition(DataFieldConditionEntity entity)
        {
            RemoveRange(entity);
            _logger.LogInformation($"remove 1 entity {typeof(DataFieldConditionEntity)} ,identity =  {entity.Id}");

            var count = await EntityQuery<DataFieldConditionEntity>()
                .Where(e => e.Owner == entity.Owner)
                .CountAsync();

            // Math.Max keeps CondId from going negative: a count of 0 gives 0 rather than -1.
            var field = new DataFieldEntity()
            {
                Id = entity.Owner,
                CondId = Math.Max(0, count - 1)
            };
            DbContextProvider.Context.Entry(field)
                .Property(e => e.CondId).IsModified = true;
        }

        /// <summary>
        /// Regenerates the stored command text and referenced fields before marking the entity for
        /// update, so the parsed package and context must be current.
        /// </summary>
        public async Task UpdateFieldCondition(DataFieldConditionEntity entity)
        {
            BuildExpression(entity);

            Update(entity);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Moves the entity to the requested position and renumbers its siblings 0, 1, 2 ...,
        /// leaving the entity's slot free. The siblings are lightweight projections holding only Id
        /// and Seq, and only Seq is flagged as modified on each.
        /// </summary>
        public async Task UpdateFieldConditionSeq(DataFieldConditionEntity entity)
        {
            var others = await CurrentContext.Set<DataFieldConditionEntity>()
                .AsQueryable()
                .Where(e => e.Owner == entity.Owner && e.Id != entity.Id)
                .OrderBy(e => e.Seq)
                .Select(e => new DataFieldConditionEntity
                {
                    Id = e.Id,
                    Seq = e.Seq
                })
                .ToListAsync();

            int j = 0;

            // A negative requested position is treated as 0.
            entity.Seq = Math.Max(0, entity.Seq);

            // Trace with siblings A, B, C and a requested Seq of 1: A gets 0; j then equals 1, so
            // it skips to 2 and B gets 2, C gets 3. The entity keeps 1.
            foreach (var item in others)
            {
                if (j == entity.Seq)
                {
                    j++;
                }

                item.Seq = j++;
                CurrentContext.Entry(item).Property(e => e.Seq).IsModified = true;
            }

            // A position past the end is pulled back to the first free slot. With three siblings
            // and a requested Seq of 10, they take 0 to 2, j ends at 3, and the entity gets 3.
            entity.Seq = Math.Min(j, entity.Seq);
            CurrentContext.Entry(entity).Property(e => e.Seq).IsModified = true;
        }

        /// <summary>
        /// Test-runs the parsed condition against the database by building a throwaway SELECT over
        /// the referenced sheets and reading one row. Returns an empty string on success or the
        /// exception message on failure. Nothing runs when the package has neither a WHERE nor a
        /// HAVING tree.
        /// </summary>
        public async Task<string> CheckFieldConditionCommand(DataFieldConditionEntity entity,
            UserContext profile)
        {
            var error = string.Empty;

            var helper = DbContextProvider.RuntimeSqlGenerationHelper;

            var package = entity.AstPackage();
            if (package.Where is not null || package.Having is not null)
            {
                var expContext = entity.Attribute<ExpressionContext>();

                var commandBuilder = expContext.RelationalCommandBuilder;
                var sheets = expContext.Model;

                var where = package.Where as SqlFragment;
                var having = package.Having as SqlFragment;

                // Selects column references of this entity whose table and column ids are both
                // positive; their table ids decide which sheets go into the FROM clause.
                Func<SqlFragment, bool> func = 
                    (SqlFragment node) => node is ColumnReferenceExpression { This: true, TableId: > 0, ColumnId: > 0 };

                var tableIds = new List<int>(_sqlAbstractSyntaxTree.Corrector.Extract(where, func)
                    .OfType<ColumnReferenceExpression>()
                    .Select(e => e.TableId));

                if (where is not null)
                {
                    tableIds.AddRange(_sqlAbstractSyntaxTree.Corrector.Extract(where, func)
                        .OfType<ColumnReferenceExpression>()
                        .Select(e => e.TableId));
                }

                if (having is not null)
                {
                    tableIds.AddRange(_sqlAbstractSyntaxTree.Corrector.Extract(having, func)
                        .OfType<ColumnReferenceExpression>()
                        .Select(e => e.TableId));
                }

                // Duplicate table ids collapse here, so each sheet is joined once.
                var tableIdSet = tableIds.ToHashSet();

                var hasFrom = false;
                DataSheetEntity lastFrom = null;

                commandBuilder.Append("SELECT 1 ");

                // Sheets are visited in ascending id order, so the lowest referenced id becomes
                // the FROM table. Every later sheet is LEFT JOINed on its RID against that first
                // sheet, because lastFrom is set only once. Ids with no matching sheet in the
                // model are skipped.
                foreach (var tid in tableIdSet.OrderBy(e => e))
                {
                    var sheet = sheets.FirstOrDefault(e => e.Id == tid);
                    if (sheet is not null)
                    {
                        if (hasFrom)
                        {
                            commandBuilder.Append(" LEFT JOIN ")
                                .Append(helper.DelimitIdentifier(sheet.TableName))
                                .Append(" ON ")
                                .Append(helper.DelimitIdentifier("RID", lastFrom.TableName))
                                .Append(" = ")
                                .Append(helper.DelimitIdentifier("RID", sheet.TableName));
                        }
                        else
                        {
                            lastFrom = sheet;

                            commandBuilder.Append("FROM ")
                                .Append(helper.DelimitIdentifier(sheet.TableName));

                            hasFrom = true;
                        }
                    }
                }

                commandBuilder.Append(" WHERE ");

                expContext.WithOption(new ExpressionContextOption(true, false, false));

                // With only a HAVING tree, "1 = 1" fills the WHERE clause so that the statement
                // stays well formed, producing "WHERE 1 = 1 HAVING ...".
                if (where is not null)
                {
                    _sqlAbstractSyntaxTree.Translator.Translate(where, expContext);
                }
                else if (having is not null)
                {
                    commandBuilder.Append("1 = 1");
                }

                if (having is not null)
                {
                    commandBuilder.Append(" HAVING ");
                    _sqlAbstractSyntaxTree.Translator.Translate(having, expContext);
                }
                else if (where is null)
                {
                    commandBuilder.Append(" 1 = 0");
                }

                try
                {
                    // The translator appended its SQL into the same command builder that received
                    // the SELECT and FROM text above, so Build returns the complete statement.
                    var cmd = expContext.RelationalCommandBuilder.Build();

                    // Every parameter in the built command is mapped by its invariant name to
                    // expContext.ParameterValueProvider.
                    using (var reader = await cmd.ExecuteReaderAsync(DbContextProvider.CreateParameterObject(
                        cmd.Parameters.ToDictionary(e => e.InvariantName, 
                            e => (object)expContext.ParameterValueProvider))))
                    {
                        await reader.ReadAsync();
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and turned into the returned message instead of
                    // propagating, so callers must check the returned string.
                    _logger.LogWarning(ex, "Failed to execute datafield condition command");
                    error = ex.Message;
                }
            }

            return error;
        }

        /// <summary>
        /// Parses entity.Expression into WHERE and HAVING trees and stores them in the entity's AST
        /// package. Returns null on success or a localized error on the first failure. A WHERE tree
        /// stored before a HAVING failure stays in the package. The context built from the
        /// template's sheets and fields is attached to the entity before parsing, and later steps
        /// read it back.
        /// </summary>
        public async Task<string> ParseEntityAsync(DataFieldConditionEntity entity)
        {
            string error = null;
            IList<SqlFragment> refs = null;

            var fields = await GetTemplateSheetAndFieldsAsync(
                e => e.Owner == entity.TemplateId,
                e => new DataSheetEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName,
                    Name = e.Name
                },
                e => new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    BaseType = e.BaseType,
                    Column = e.Column,
                    Name = e.Name,
                    FieldLength = e.FieldLength,
                    Scale = e.Scale,
                    NormalizedId = e.NormalizedId
                });

            var context = _sqlAbstractSyntaxTree.CreateContext().WithModel(fields);

            entity.WithAttribute(context);

            if (!string.IsNullOrWhiteSpace(entity.Expression))
            {
                var where = string.Empty;
                var having = string.Empty;

                // Splits at the first case-insensitive "having". For "a > 1 HAVING count(b) > 2",
                // the WHERE part is "a > 1" with trailing whitespace trimmed, and the HAVING part
                // is "HAVING count(b) > 2", which still starts with the keyword.
                var index = entity.Expression.IndexOf("having", StringComparison.OrdinalIgnoreCase);
                if (index != -1)
                {
                    where = index > -1
                        ? entity.Expression[..index]
                            .TrimEnd(new char[] { ' ', '\t', '\r', '\n' })
                        : entity.Expression;

                    having = index > -1
                        ? entity.Expression[index..]
                        : string.Empty;
                }
                else
                {
                    where = entity.Expression;
                }

                if (!string.IsNullOrWhiteSpace(where))
                {
                    var node = _sqlAbstractSyntaxTree.Parser.Parse(where, 2, _logger);
                    if (node is null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "判断条件表达式");
                    }

                    // Resolution binds identifiers against the template model. Any names it cannot
                    // match are reported as one error string, and parsing stops there.
                    refs = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(node));

                    error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(refs);
                    if (error is not null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, "判断条件表达式", error);
                    }

                    entity.AstPackage().Where = node;
                }

                if (!string.IsNullOrWhiteSpace(having))
                {
                    var node = _sqlAbstractSyntaxTree.Parser.Parse(having, 2, _logger);
                    if(node is null)
                    {
                        return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "判断条件表达式");
                    }

                    refs = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(node));

                    error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(refs);
                    if (error is not null)
                    {
                        return _localizer.GetString(LoggingEvents.UnknownIdentifier, "判断条件表达式", error);
                    }

                    entity.AstPackage().Having = node;
                }
            }

            return null;
        }

        /// <summary>
        /// Rebuilds RawExpression text from the stored trees, using the sheets and fields recorded
        /// in ReferenceFields or, when that yields nothing, all sheets of the template. An empty
        /// package is skipped.
        /// </summary>
        public async Task ReverseEntityAsync(DataFieldConditionEntity entity,
            IExpressionTreeReverseTranslator translator)
        {
            var pacakge = entity.AstPackage();
            if (pacakge.IsNull())
            {
                _logger.LogDebug("DataFieldConditionEntity id = {1}, expression package is empty, reverse process skipped", entity.Id);
                return;
            }

            var fields = await GetSheetAndFieldsAsync(entity.ReferenceFields);

            if (!fields.Any())
            {
                fields = await GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.TemplateId,
                    e => new DataSheetEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        Type = e.Type,
                        TableName = e.TableName,
                        Name = e.Name
                    },
                    e => new DataFieldEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        BaseType = e.BaseType,
                        Column = e.Column,
                        Name = e.Name
                    });
            }

            translator.DataSheets = fields;

            string where = translator.Translate(pacakge.Where);
            string having = translator.Translate(pacakge.Having);

            // With a HAVING tree, the two translated parts are joined by the translator's
            // HavingFragment. With neither tree, RawExpression is left unchanged.
            if(pacakge.Having is not null)
            {
                entity.RawExpression = where + translator.HavingFragment + having;
            }
            else if(pacakge.Where is not null)
            {
                entity.RawExpression = where;
            }

            _logger.LogDebug("DataFieldConditionEntity id = {1}, reverse filter expression {2}", entity.Id, entity.RawExpression);
        }

        public void FormatEntityOutput(DataFieldConditionEntity entity)
        {
            entity.RawExpression = RemoveHtmlLabel(entity.RawExpression);
        }

        #region Content compression

        /// <summary>
        /// Compresses both the WHERE and HAVING parts of the entity's expression bucket in place.
        /// </summary>
        public Task CompressEntityAsync(DataFieldConditionEntity entity)
        {
            var bucket = entity.ExpressionInfo();
            SqlAbstractSyntaxTree.CompressExpression(bucket, ExpressionPart.BOTH);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The integer part is cast to ExpressionPart without a range check here.
        /// </summary>
        public Task DecompressEntityAsync(DataFieldConditionEntity entity, int part)
        {
            var bucket = entity.ExpressionInfo();
            SqlAbstractSyntaxTree.DecompressExpression(bucket, (ExpressionPart)part);
            return Task.CompletedTask;
        }

        #endregion

        /// <summary>
        /// Translates the stored trees into command text through a reset context and the web
        /// translator plugin, then saves three values in the bucket: that text, a JSON map of
        /// referenced columns, and "where,having" reference-field strings.
        /// </summary>
        private void BuildExpression(DataFieldConditionEntity entity)
        {
            string where = string.Empty, having = string.Empty;
            SqlFragment whereNode, havingNode;

            var bucket = entity.ExpressionInfo();
            var package = bucket.AstPackage();
            var expContext = entity.Attribute<ExpressionContext>();

            expContext.Reset();
            expContext.WithOption(new ExpressionContextOption(true, false, false))
                .WithTranslatorPlugin(new ExpressionWebTranslator());

            // Collects ids of model fields whose NormalizedId is positive; references to these
            // columns are left out of the JSON map.
            var reservedSet = expContext.Model.SelectMany(e =>
            {
                return e.Children
                    .Where(a => a.NormalizedId > 0)
                    .Select(b => b.Id);
            }).ToHashSet();

            var refs = new List<ColumnReferenceExpression>();

            whereNode = package.Where as SqlFragment;
            if (whereNode is not null)
            {
                _sqlAbstractSyntaxTree.Translator.Translate(whereNode, expContext);
                refs.AddRange(_sqlAbstractSyntaxTree.Corrector.Extract(whereNode, (node) =>
                    node is ColumnReferenceExpression { This: true, TableId: > 0, ColumnId: > 0 } col &&
                    !reservedSet.Contains(col.ColumnId))
                    .OfType<ColumnReferenceExpression>());

                where = _sqlAbstractSyntaxTree.ExtractReferenceFields(whereNode);
            }

            havingNode = package.Having as SqlFragment;
            if (havingNode is not null)
            {
                // The HAVING text is appended after the WHERE translation in the same builder, so
                // the stored command text contains both parts in order.
                expContext.RelationalCommandBuilder.Append(" having ");
                _sqlAbstractSyntaxTree.Translator.Translate(havingNode, expContext);

                refs.AddRange(_sqlAbstractSyntaxTree.Corrector.Extract(havingNode, (node) =>
                    node is ColumnReferenceExpression { This: true, TableId: > 0, ColumnId: > 0 } col &&
                    !reservedSet.Contains(col.ColumnId))
                    .OfType<ColumnReferenceExpression>());

                having = _sqlAbstractSyntaxTree.ExtractReferenceFields(havingNode);
            }

            var condExpression = expContext.RelationalCommandBuilder.Build().CommandText;
            // Groups references by table and removes duplicate columns. References (3,7), (3,7)
            // and (5,2) give {"3":[7],"5":[2]}, with the integer keys written as JSON strings.
            var fieldsExpression = JsonConvert.SerializeObject(refs
                .GroupBy(t => t.TableId)
                .ToDictionary(e => e.Key, e => e.Select(f => f.ColumnId).Distinct().ToList()),
                Formatting.None);

            bucket.SetFrontExpression(condExpression, fieldsExpression, $"{where},{having}");
        }
    }
}
