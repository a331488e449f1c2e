/*
 * Turns a command's stored filter text into parsed SQL syntax trees, checks them against the
 * database, runs them, and turns the WHERE back into filter text. ParseEntityAsync caches an
 * ExpressionContext on the entity and writes the parsed WHERE, HAVING and built Query into the
 * entity's AST package. The check, execute and permission methods read that package, translate it
 * through an ExpressionContext into an EF Core relational command, and run it. The key-bound
 * execute overloads overwrite the WHERE (and, for queries, the FROM) of the stored statement for
 * one run and put the old clauses back, so the package is mutable state shared between calls.
 * Parse, check and execution failures mostly come back as localized message strings, with null
 * meaning no error.
 */
using Renvevio.Interfaces;
using Renvevio.Resources;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Renvevio.DomainModels;
using Renvevio.Logging;
using Renvevio.Options;
using Zennemex.Renvevio.Sql.Ast;

namespace Renvevio.Repository
{
    public class CommandRepository : RepositoryBase, ICommandRepository
    {
        /// <summary>
        /// Hands the logger and context provider straight to RepositoryBase; the class declares no
        /// fields, so everything a call needs comes from the CommandEntity or from services reached
        /// through the provider.
        /// </summary>
        public CommandRepository(ILogger<CommandRepository> logger, IDbContextProvider provider)
            : base(logger, provider) { }

        /// <summary>
        /// Loads the first command matching predicate without change tracking, then fills
        /// TemplateName with a second query against the template set. Returns null when no command
        /// matches, and TemplateName stays null when TemplateId matches no template.
        /// </summary>
        public async Task<CommandEntity> GetCommandEntityAsync(Expression<Func<CommandEntity, bool>> predicate)
        {
            var query = await CurrentContext.Set<CommandEntity>()
                .AsNoTracking()
                .Where(predicate)
                .FirstOrDefaultAsync();

            if (query == null)
            {
                return null;
            }

            // Because the command was read with AsNoTracking, assigning TemplateName here does not
            // mark the entity as modified in the context.
            query.TemplateName = await CurrentContext.Set<TemplateEntity>()
                .AsNoTracking()
                .Where(e => e.Id == query.TemplateId)
                .Select(e => e.Name)
                .FirstOrDefaultAsync();

            return query;
        }

        /// <summary>
        /// Only RawFilter is rewritten for output, through RemoveHtmlLabel, and the entity passed
        /// in is changed in place.
        /// </summary>
        public void FormatEntityOutput(CommandEntity entity)
        {
            entity.RawFilter = RemoveHtmlLabel(entity.RawFilter);
        }

        /// <summary>
        /// Parses entity.Filter into WHERE and HAVING syntax trees and stores them, plus the
        /// command expression built from them, in the entity's AST package. Returns null on
        /// success, or a localized message when a part fails to parse or names an unknown
        /// identifier; a WHERE stored before a later HAVING failure stays stored.
        /// </summary>
        public async Task<string> ParseEntityAsync(CommandEntity entity)
        {
            var sw = Stopwatch.StartNew();
            var start = sw.ElapsedMilliseconds;

            // The ExpressionContext is cached as an attribute on the entity, so the sheet model is
            // loaded only on the first parse of a given entity object; later calls reuse it even
            // if Filter has changed since.
            ExpressionContext expContext = entity.Attribute<ExpressionContext>();
            if (expContext == null)
            {
                // ToList copies the cached template's sheets into a new list, so adding the second
                // template's sheets below does not alter the cache's own collection.
                var templateCache = DbContextProvider.GetService<ITemplateCache>();
                var template = await templateCache.GetTemplateAsync(entity.Owner);
                var sheets = template.DataSheets.ToList();
                // DataAcquisitionByConfig commands with a positive TemplateId also see the second
                // template's sheets, so identifiers from either template resolve. For example
                // Owner 5 and TemplateId 9 give the sheets of template 5 followed by those of
                // template 9.
                if (entity.Type == (int)SelfCommandType.DataAcquisitionByConfig
                    && entity.TemplateId > 0)
                {
                    var other = await templateCache.GetTemplateAsync(entity.TemplateId);
                    sheets.AddRange(other.DataSheets);
                }

                // The context is stored on the entity before any parsing, so it stays cached even
                // when parsing below fails.
                expContext =
                    SqlAbstractSyntaxTree.CreateContext()
                    .WithModel(sheets);
                entity.WithAttribute(expContext);

                var end = sw.ElapsedMilliseconds;
                // start is read right after the stopwatch starts, so it is about zero and timecost
                // is effectively the time since the method began.
                var timecost = end - start;
                this.Logger.LogInformation("Prepare datasheets data of context finished, count={1},timecost={2}ms", sheets.Count, timecost);
            }

            // A blank Filter skips parsing entirely and leaves the package, Query included, as it
            // was; the method still returns null.
            if (!string.IsNullOrWhiteSpace(entity.Filter))
            {
                var trimChars = new[] { ' ', '\t', '\r', '\n' };
                string filter;
                string having = string.Empty;
                // Spaces, tabs and line breaks are trimmed from both ends, and the trimmed text is
                // written back to the entity.
                entity.Filter = entity.Filter.Trim(trimChars);
                // The split point is the first case-insensitive occurrence of "having" anywhere in
                // the text. For "Age > 18 HAVING COUNT(Id) > 2", filter becomes "Age > 18" and
                // having becomes "HAVING COUNT(Id) > 2", with the keyword kept, so the HAVING text
                // handed to the parser starts with it.
                var filterHaving = entity.Filter.IndexOf("having", StringComparison.OrdinalIgnoreCase);
                if (filterHaving != -1)
                {
                    filter = filterHaving > -1
                        ? entity.Filter.Substring(0, filterHaving).TrimEnd(trimChars)
                        : entity.Filter;
                    having = filterHaving > -1
                        ? entity.Filter.Substring(filterHaving)
                        : string.Empty;
                }
                else
                {
                    filter = entity.Filter;
                }

                // The WHERE part is parsed only when text precedes the keyword; when it is blank,
                // Where keeps whatever the package already held, whereas Having below is reset to
                // null when absent.
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    // A null result from Parse is treated as a syntax failure and returns the
                    // ParseExpressionFailed message before anything is stored.
                    var filterFragment = SqlAbstractSyntaxTree.Parser.Parse(filter, 2, this._logger);
                    if (filterFragment == null)
                    {
                        return Localizer.GetString(LoggingEvents.ParseExpressionFailed, "筛选条件表达式");
                    }

                    // The fragment is attached to the cached context and its identifiers are
                    // resolved against that context's sheets; a non-null result from
                    // ReportUnknownIdentifier is passed into the UnknownIdentifier message and
                    // stops the parse.
                    var resolveFailures = SqlAbstractSyntaxTree.Resolver.Resolve(expContext.WithAstNode(filterFragment));
                    string lost = SqlAbstractSyntaxTree.ReportUnknownIdentifier(resolveFailures);
                    if (lost != null)
                    {
                        return Localizer.GetString(LoggingEvents.UnknownIdentifier, "筛选条件表达式", lost);
                    }

                    entity.AstPackage().Where = filterFragment;
                }

                if (!string.IsNullOrWhiteSpace(having))
                {
                    // The HAVING text goes through the same parse and resolve steps as the WHERE
                    // text, with its own label in the failure messages.
                    var filterFragment = SqlAbstractSyntaxTree.Parser.Parse(having, 2, this._logger);
                    if (filterFragment == null)
                    {
                        return Localizer.GetString(LoggingEvents.ParseExpressionFailed, "Having表达式");
                    }

                    var resolveFailures = SqlAbstractSyntaxTree.Resolver.Resolve(expContext.WithAstNode(filterFragment));
                    string lost = SqlAbstractSyntaxTree.ReportUnknownIdentifier(resolveFailures);
                    if (lost != null)
                    {
                        return Localizer.GetString(LoggingEvents.UnknownIdentifier, "Having表达式", lost);
                    }

                    entity.AstPackage().Having = filterFragment;
                }
                else
                {
                    // Clearing Having stops a HAVING from an earlier parse from surviving once the
                    // filter no longer contains one.
                    entity.AstPackage().Having = null;
                }

                // Query is rebuilt only after both parts are stored, and only when every part
                // succeeded, since each failure returns before this line.
                entity.AstPackage().Query = SqlAbstractSyntaxTree.BuildCommandExpression(entity);
            }

            var finish = sw.ElapsedMilliseconds;
            this.Logger.LogInformation("Parse entity finished, timecost={1}ms", finish - start);

            return null;
        }

        /// <summary>
        /// Checks the stored command by translating it and executing it against the database,
        /// reading at most one row. Returns null when there is no AST package or the command runs,
        /// otherwise a localized message built from the exception; it needs the ExpressionContext
        /// cached by ParseEntityAsync.
        /// </summary>
        public async Task<string> CheckCommandEntityAstCommandAsync(CommandEntity entity)
        {
            if (entity.AstPackage().IsNull())
            {
                return null;
            }

            ExpressionContext expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, nameof(expContext));

            Zennemex.Renvevio.Sql.Ast.SqlStatement select = null;
            // Update commands use their stored statement as it is, while Query and
            // DataAcquisitionByConfig commands get a separate SELECT 1 over the stored FROM and
            // WHERE; any other type leaves select null.
            switch ((SelfCommandType)entity.Type)
            {
                case SelfCommandType.Update:
                    select = BuildCheckUpdateCommandExpression(entity);
                    break;
                case SelfCommandType.Query:
                case SelfCommandType.DataAcquisitionByConfig:
                    select = BuildCheckQueryCommandExpression(entity);
                    break;
            }

            OffsetClause oldPagination = null;
            OrderByClause oldOrderBy = null;
            // For a SELECT, ordering and paging are replaced by ORDER BY 1 with offset 0 and fetch
            // 1, so the database is asked for one row; the previous clauses are saved first so
            // they can be put back.
            if (select is SelectStatement selectPart)
            {
                oldPagination = selectPart.QueryExpression.OffsetClause;
                oldOrderBy = selectPart.QueryExpression.OrderByClause;

                selectPart.QueryExpression.OrderByClause = new OrderByClause()
                {
                    OrderByElements = new List<ExpressionWithSortOrder>()
                    {
                        new ExpressionWithSortOrder()
                        {
                            Expression = new IntegerLiteral() { Value = "1" },
                        }
                    }
                };
                selectPart.QueryExpression.OffsetClause = new OffsetClause()
                {
                    OffsetExpression = new IntegerLiteral() { Value = "0" },
                    FetchExpression = new IntegerLiteral() { Value = "1" },
                };
            }

            expContext.WithOption(new ExpressionContextOption(true, false, false));
            // Translation writes into expContext.RelationalCommandBuilder, which Build reads
            // below; this is the context cached on the entity, not a new one.
            SqlAbstractSyntaxTree.Translator.Translate(select, expContext);

            string error = null;
            try
            {
                IRelationalCommand command = expContext.RelationalCommandBuilder.Build();
                // Every parameter name is mapped to the same ParameterValueProvider object, and
                // CreateParameterObject turns that map into the parameter object passed to the
                // command. ToDictionary throws on a duplicate InvariantName, and the catch turns
                // that into a message as well.
                var param = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));

                using var dataReader = await command.ExecuteReaderAsync(param);
                // The row itself is never used; the check depends only on whether executing and
                // reading throw.
                await dataReader.ReadAsync();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to check command");
                error = Localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message);
            }
            finally
            {
                // The finally block puts the saved ORDER BY and paging back whether or not
                // execution threw; for the Update case select is no SelectStatement, so nothing
                // needs restoring.
                if (select is SelectStatement restorePart)
                {
                    restorePart.QueryExpression.OffsetClause = oldPagination;
                    restorePart.QueryExpression.OrderByClause = oldOrderBy;
                }
            }

            return error;
        }

        /// <summary>
        /// Returns the package's stored Query cast to SqlStatement, or null when there is no
        /// package; the cast throws if Query is another kind of fragment. expContext is only
        /// checked for presence here.
        /// </summary>
        private Zennemex.Renvevio.Sql.Ast.SqlStatement BuildCheckUpdateCommandExpression(CommandEntity entity)
        {
            var package = entity.AstPackage();
            if (package.IsNull())
            {
                return null;
            }

            var expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, nameof(expContext));

            var update = package.Query;

            return (SqlStatement)update;
        }

        /// <summary>
        /// Builds SELECT 1 FROM &lt;stored From&gt; with an optional WHERE &lt;stored Where&gt;
        /// instead of reusing Query, so only the source tables and the filter are exercised. The
        /// WHERE is added only when Where is a BooleanExpression.
        /// </summary>
        private Zennemex.Renvevio.Sql.Ast.SqlStatement BuildCheckQueryCommandExpression(CommandEntity entity)
        {
            var package = entity.AstPackage();
            if (package.IsNull())
            {
                return null;
            }

            var expContext = entity.Attribute<ExpressionContext>();
            Check.NotNull(expContext, nameof(expContext));

            var select = new SelectStatement()
            {
                QueryExpression = new QuerySpecification()
                {
                    SelectElements = new List<SelectElement>()
                    {
                        new SelectScalarExpression() { Expression = new IntegerLiteral() { Value = "1" } },
                    },
                    FromClause = (FromClause)package.From,
                }
            };

            if (package.Where is BooleanExpression filterExp)
            {
                ((QuerySpecification)select.QueryExpression).WhereClause = new WhereClause() { SearchCondition = filterExp };
            }

            return select;
        }

        /// <summary>
        /// Extracts the fields referenced by the package's Query into ReferenceFields, then
        /// compresses the DataSearch part of the entity's expression info. ReferenceFields is left
        /// unchanged when Query is no SqlFragment, and the extraction reads Query before
        /// CompressExpression is called.
        /// </summary>
        public async Task CompressEntityAsync(CommandEntity entity)
        {
            var expressionInfo = entity.ExpressionInfo();

            if (expressionInfo.AstPackage().Query is SqlFragment filterFragment)
            {
                entity.ReferenceFields = SqlAbstractSyntaxTree.ExtractReferenceFields(filterFragment);
                this.Logger.LogDebug("CommandEntity id = {1}, extract reference field {2}", entity.Id, entity.ReferenceFields);
            }

            var sw = Stopwatch.StartNew();
            SqlAbstractSyntaxTree.CompressExpression(expressionInfo, ExpressionPart.DataSearch);
            sw.Stop();
            this.Logger.LogInformation("Compress CommandEntity object finished in {1}ms", sw.ElapsedMilliseconds);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Calls DecompressExpression for the DataSearch part of the entity's expression info, the
        /// counterpart of the call in CompressEntityAsync, and logs the time taken.
        /// </summary>
        public async Task DecompressEntityAsync(CommandEntity entity, int part)
        {
            var expressionInfo = entity.ExpressionInfo();

            var sw = Stopwatch.StartNew();
            SqlAbstractSyntaxTree.DecompressExpression(expressionInfo, ExpressionPart.DataSearch);
            sw.Stop();
            this.Logger.LogInformation("Decompress CommandEntity object finished in {1}ms", sw.ElapsedMilliseconds);

            await Task.CompletedTask;
        }

        /// <summary>
        /// Turns the parsed Where back into filter text in RawFilter through the given translator.
        /// The translator gets the sheets named by ReferenceFields, or all sheets of the owner
        /// template when that lookup finds none; without a package nothing changes.
        /// </summary>
        public async Task ReverseCommandEntityAsync(CommandEntity entity, IExpressionTreeReverseTranslator translator)
        {
            var package = entity.AstPackage();
            if (package.IsNull())
            {
                this.Logger.LogDebug("CommandEntity id = {1}, expression package is empty, reverse process skipped", entity.Id);
                return;
            }

            // GetSheetAndFieldsAsync receives an array holding the single ReferenceFields value.
            var sheets = await GetSheetAndFieldsAsync(new[] { entity.ReferenceFields });
            if (!sheets.Any())
            {
                // The fallback projects only these columns, so other properties of the loaded
                // sheets and fields keep their default values.
                Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelect = e =>
                    new DataSheetEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        Type = e.Type,
                        TableName = e.TableName,
                        Name = e.Name,
                    };
                Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelect = e =>
                    new DataFieldEntity
                    {
                        Id = e.Id,
                        Owner = e.Owner,
                        BaseType = e.BaseType,
                        Column = e.Column,
                        Name = e.Name,
                    };
                sheets = await GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner, sheetSelect, fieldSelect, true);
            }

            // DataSheets is assigned on the translator passed in, replacing whatever the caller
            // had set on it.
            translator.DataSheets = sheets;

            // Only the WHERE is reversed; RawFilter is left as it was when Where is null.
            if (package.Where != null)
            {
                entity.RawFilter = translator.Translate(package.Where);
                this.Logger.LogDebug("CommandEntity id = {1}, reverse filter expression {2}", entity.Id, entity.RawFilter);
            }
        }

        #region Exceute Command Entity

        /// <summary>
        /// Dispatches by command type to the profile-based update or query runner; any other type
        /// returns default, which is (0, null).
        /// </summary>
        public async Task<(int result, string message)> ExecuteCommandEntityAstAsync(CommandEntity entity, UserContext profile)
        {
            switch ((SelfCommandType)entity.Type)
            {
                case SelfCommandType.Update:
                    return await ExecuteUpdateCommandEntityAstAsync(entity, profile);
                case SelfCommandType.Query:
                case SelfCommandType.DataAcquisitionByConfig:
                    return await ExecuteQueryCommandEntityAstAsync(entity, profile);
            }

            return default;
        }

        /// <summary>
        /// Runs the stored UPDATE with a new ExpressionContext built from the owner template's
        /// sheets and returns the affected row count, or 0 and a localized message on failure.
        /// Query must be an UpdateStatement with an UpdateSpecification.
        /// </summary>
        public async Task<(int count, string error)> ExecuteUpdateCommandEntityAstAsync(CommandEntity entity, UserContext profile)
        {
            var select = entity.AstPackage().Query as UpdateStatement;
            Check.NotNull(select, nameof(select));

            var query = select.UpdateSpecification;
            Check.NotNull(query, nameof(query));

            // Unlike the reverse path, the execution paths also load FieldLength, Scale and
            // NormalizedId for each field.
            Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelect = e =>
                new DataSheetEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName,
                    Name = e.Name,
                };
            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelect = e =>
                new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    BaseType = e.BaseType,
                    Column = e.Column,
                    Name = e.Name,
                    FieldLength = e.FieldLength,
                    Scale = e.Scale,
                    NormalizedId = e.NormalizedId,
                };

            var sheets = await GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner, sheetSelect, fieldSelect, true);
            // A new context is built rather than reusing the one cached on the entity, so this
            // path does not need ParseEntityAsync's cached ExpressionContext.
            var expContext =
                SqlAbstractSyntaxTree.CreateContext()
                .WithModel(sheets);
            expContext.WithOption(new ExpressionContextOption(true, false, false));

            // Only the UpdateSpecification is translated, not the statement wrapping it.
            SqlAbstractSyntaxTree.Translator.Translate(query, expContext);

            string error = null;
            int result = 0;
            try
            {
                var userAccessor = DbContextProvider.GetService<IUserContextAccessor>();
                // The profile is set on the accessor only when no user context is set yet, so an
                // existing one is not overwritten; nothing here clears it again after execution.
                if (profile != null && userAccessor.UserContext == null)
                {
                    userAccessor.UserContext = profile;
                }

                var command = expContext.RelationalCommandBuilder.Build();
                var param = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));

                result = await command.ExecuteNonQueryAsync(param);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to execute report schedule lock command");
                error = Localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message);
            }

            return (result, error);
        }

        /// <summary>
        /// Same flow as the update runner but for a SELECT: only the QuerySpecification is
        /// translated, and the first column of the first row from ExecuteScalarAsync is parsed as
        /// an int into count.
        /// </summary>
        public async Task<(int count, string error)> ExecuteQueryCommandEntityAstAsync(CommandEntity entity, UserContext profile)
        {
            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, nameof(select));

            var query = select.QueryExpression as QuerySpecification;
            Check.NotNull(query, nameof(query));

            Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelect = e =>
                new DataSheetEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName,
                    Name = e.Name,
                };
            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelect = e =>
                new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    BaseType = e.BaseType,
                    Column = e.Column,
                    Name = e.Name,
                    FieldLength = e.FieldLength,
                    Scale = e.Scale,
                    NormalizedId = e.NormalizedId,
                };

            // For DataAcquisitionByConfig with a positive TemplateId the sheet filter widens to
            // both owners, matching the model ParseEntityAsync builds; Owner 5 and TemplateId 9
            // load sheets whose Owner is 5 or 9.
            Expression<Func<DataSheetEntity, bool>> predicate = e => e.Owner == entity.Owner;
            if (entity.Type == (int)SelfCommandType.DataAcquisitionByConfig && entity.TemplateId > 0)
            {
                predicate = e => e.Owner == entity.Owner || e.Owner == entity.TemplateId;
            }

            var sheets = await GetTemplateSheetAndFieldsAsync(predicate, sheetSelect, fieldSelect, true);
            var expContext =
                SqlAbstractSyntaxTree.CreateContext()
                .WithModel(sheets);
            expContext.WithOption(new ExpressionContextOption(true, false, false));

            SqlAbstractSyntaxTree.Translator.Translate(query, expContext);

            string error = null;
            int count = 0;
            try
            {
                var userAccessor = DbContextProvider.GetService<IUserContextAccessor>();
                if (profile != null && userAccessor.UserContext == null)
                {
                    userAccessor.UserContext = profile;
                }

                var command = expContext.RelationalCommandBuilder.Build();
                var param = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));

                var result = await command.ExecuteScalarAsync(param);
                count = int.Parse(result.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to execute report schedule lock command");
                error = Localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message);
            }

            return (count, error);
        }

        /// <summary>
        /// Key-based overloads with the same dispatch; each runner narrows the statement to the
        /// record whose id column equals key.
        /// </summary>
        public async Task<(int result, string message)> ExecuteCommandEntityAstAsync(CommandEntity entity, int key)
        {
            switch ((SelfCommandType)entity.Type)
            {
                case SelfCommandType.Update:
                    return await ExecuteUpdateCommandEntityAstAsync(entity, key);
                case SelfCommandType.Query:
                case SelfCommandType.DataAcquisitionByConfig:
                    return await ExecuteQueryCommandEntityAstAsync(entity, key);
            }

            return default;
        }

        /// <summary>
        /// Runs the stored UPDATE restricted to the record whose id column equals key. The returned
        /// count is always 0, since the affected row count is not kept; only the error part carries
        /// a result.
        /// </summary>
        public async Task<(int count, string error)> ExecuteUpdateCommandEntityAstAsync(CommandEntity entity, int key)
        {
            var select = entity.AstPackage().Query as UpdateStatement;
            Check.NotNull(select, nameof(select));

            var update = select.UpdateSpecification;
            Check.NotNull(update, nameof(update));

            // The WHERE becomes (filter) combined with "primary key = key", or "primary key = key"
            // alone without a stored filter, so only the one record can be updated.
            var oldWhere = update.WhereClause;
            // filterFragment is the stored WHERE from the package, not the UPDATE's current
            // WhereClause.
            var filterFragment = entity.AstPackage().Where as BooleanExpression;
            {
                // The name generator supplies the normalized column name for DefinedColumn.Id,
                // which serves as the id column of the target table.
                var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
                // The key condition is added only when the target is a TableReferenceExpression;
                // for any other target the UPDATE keeps its stored WHERE unchanged.
                if (update.Target is TableReferenceExpression table)
                {
                    ColumnReferenceExpression primaryKeyColumnReference = new ColumnReferenceExpression
                    {
                        TableId = table.TableId,
                        MultiPartIdentifier = new MultiPartIdentifier(),
                    };
                    // The column reference copies the target table's identifier parts and TableId,
                    // then appends the double-quoted id column name.
                    primaryKeyColumnReference.MultiPartIdentifier.Identifiers.AddRange(table.MultiPartIdentifier.Identifiers);
                    primaryKeyColumnReference.MultiPartIdentifier.Identifiers.Add(
                        new Identifier()
                        {
                            Value = nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id),
                            QuoteType = QuoteType.DoubleQuote,
                        });

                    // key is inlined as an integer literal rather than passed as a parameter; key
                    // 42 yields the comparison of the id column with 42.
                    IntegerLiteral keyLiteral = new IntegerLiteral() { Value = key.ToString() };

                    BooleanExpression keyCondition = new BooleanComparisonExpression()
                    {
                        ComparisonType = BooleanComparisonType.Equals,
                        FirstExpression = primaryKeyColumnReference,
                        SecondExpression = keyLiteral,
                    };
                    // With a stored filter the two conditions are joined in a
                    // BooleanBinaryExpression whose TokenId is 7, filter first and key condition
                    // second.
                    var criteria = new WhereClause()
                    {
                        SearchCondition = filterFragment == null ? keyCondition : new BooleanBinaryExpression()
                        {
                            TokenId = 7,
                            FirstExpression = filterFragment,
                            SecondExpression = keyCondition,
                        }
                    };

                    // The WhereClause on the cached statement is replaced for this run, and the
                    // original WHERE is put back after execution.
                    update.WhereClause = criteria;
                }
            }

            Expression<Func<DataSheetEntity, DataSheetEntity>> sheetSelect = e =>
                new DataSheetEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName,
                    Name = e.Name,
                };
            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelect = e =>
                new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    BaseType = e.BaseType,
                    Column = e.Column,
                    Name = e.Name,
                    FieldLength = e.FieldLength,
                    Scale = e.Scale,
                    NormalizedId = e.NormalizedId,
                };

            var sheets = await GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner, sheetSelect, fieldSelect, true);
            var expContext =
                SqlAbstractSyntaxTree.CreateContext()
                .WithModel(sheets);
            expContext.WithOption(new ExpressionContextOption(true, false, false));

            // Translation runs after the WHERE swap, so the key condition is part of the generated
            // SQL.
            SqlAbstractSyntaxTree.Translator.Translate(update, expContext);

            string error = null;
            try
            {
                // Unlike the profile overloads, no user context is set on the accessor before
                // executing.
                var command = expContext.RelationalCommandBuilder.Build();
                var param = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));

                await command.ExecuteNonQueryAsync(param);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to execute report schedule lock command");
                error = Localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message);
            }

            // Putting the stored WHERE back leaves the statement in its parsed form for the next
            // call that reads the package.
            update.WhereClause = oldWhere;

            return (0, error);
        }

        /// <summary>
        /// Runs the stored SELECT for one record: it rebuilds FROM from the referenced sheets plus
        /// the Type 0 sheets, binds the WHERE to key, and returns the scalar result parsed as an
        /// int. Returns (0, null) without running anything when no loaded sheet has Type 0.
        /// </summary>
        public async Task<(int count, string error)> ExecuteQueryCommandEntityAstAsync(CommandEntity entity, int key)
        {
            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, nameof(select));

            var query = select.QueryExpression as QuerySpecification;
            Check.NotNull(query, nameof(query));

            // Only column references with a positive TableId are collected; their TableIds decide
            // which sheets join into the rebuilt FROM.
            System.Func<SqlFragment, bool> predicate = (node) =>
            {
                if (node is ColumnReferenceExpression crefNode
                    && crefNode.TableId > 0)
                {
                    return true;
                }
                return false;
            };

            // Extract is given the whole query specification, and the HashSet drops repeated
            // TableIds.
            var columns = SqlAbstractSyntaxTree.Corrector.Extract(query, predicate).Cast<ColumnReferenceExpression>().ToList();
            var tables = columns.Select(e => e.TableId).ToHashSet();

            Expression<Func<DataSheetEntity, DataSheetEntity>> cur = e =>
                new DataSheetEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    Type = e.Type,
                    TableName = e.TableName,
                    Name = e.Name,
                };
            Expression<Func<DataFieldEntity, DataFieldEntity>> fieldSelect = e =>
                new DataFieldEntity
                {
                    Id = e.Id,
                    Owner = e.Owner,
                    BaseType = e.BaseType,
                    Column = e.Column,
                    Name = e.Name,
                    FieldLength = e.FieldLength,
                    Scale = e.Scale,
                    NormalizedId = e.NormalizedId,
                };

            Expression<Func<DataSheetEntity, bool>> predicate2 = e => e.Owner == entity.Owner;
            if (entity.Type == (int)SelfCommandType.DataAcquisitionByConfig && entity.TemplateId > 0)
            {
                predicate2 = e => e.Owner == entity.Owner || e.Owner == entity.TemplateId;
            }

            var sheets = await GetTemplateSheetAndFieldsAsync(predicate2, cur, fieldSelect, true);
            // me is the first loaded sheet with Type 0; it supplies the table name and TableId for
            // the key condition.
            var me = sheets.FirstOrDefault(e => e.Type == 0);
            if (me == null)
            {
                return (0, null);
            }

            var expContext =
                SqlAbstractSyntaxTree.CreateContext()
                .WithModel(sheets);

            var joins = new List<TableRelationEntity>();
            // Every sheet with Type 0, not only me, becomes a source alongside each sheet whose Id
            // is in tables. Sources carry Id 0 and joins stays empty, so BuildFromExpression
            // receives no explicit relations.
            var sources = sheets.Where(e => tables.Contains(e.Id) || e.Type == 0).Select(e => new TableSourceEntity
            {
                Id = 0,
                TableId = e.Id,
                TableName = e.TableName,
                NativeName = e.Name,
            }).ToList();
            // The FROM clause is rebuilt on the cached query for this run. The stored FROM and
            // WHERE are kept and put back after execution.
            var oldFrom = query.FromClause;
            var oldWhere = query.WhereClause;
            query.FromClause = SqlAbstractSyntaxTree.BuildFromExpression(joins, sources, sheets, entity.Id);

            var filterFragment = entity.AstPackage().Where as BooleanExpression;
            {
                var nameGenerator = DbContextProvider.GetService<INameGeneratorFactory>().CreateObjectNameGenerator();
                {
                    // The key column is addressed by me's table name plus the normalized id column
                    // name, both double-quoted, with This set and TableId pointing at me; key 42
                    // compares that column with the literal 42.
                    Identifier tableIdentifier = new Identifier { Value = me.TableName, QuoteType = QuoteType.DoubleQuote };
                    Identifier columnIdentifier = new Identifier { Value = nameGenerator.GenerateNormalizedColumnName(DefinedColumn.Id), QuoteType = QuoteType.DoubleQuote };

                    ColumnReferenceExpression primaryKeyColumnReference = new ColumnReferenceExpression
                    {
                        This = true,
                        TableId = me.Id,
                        ColumnId = default,
                        MultiPartIdentifier = new MultiPartIdentifier(),
                    };
                    primaryKeyColumnReference.MultiPartIdentifier.Identifiers.Add(tableIdentifier);
                    primaryKeyColumnReference.MultiPartIdentifier.Identifiers.Add(columnIdentifier);

                    IntegerLiteral keyLiteral = new IntegerLiteral() { Value = key.ToString() };

                    BooleanExpression keyCondition = new BooleanComparisonExpression()
                    {
                        ComparisonType = BooleanComparisonType.Equals,
                        FirstExpression = primaryKeyColumnReference,
                        SecondExpression = keyLiteral,
                    };
                    var criteria = new WhereClause()
                    {
                        SearchCondition = filterFragment == null ? keyCondition : new BooleanBinaryExpression()
                        {
                            TokenId = 7,
                            FirstExpression = filterFragment,
                            SecondExpression = keyCondition,
                        }
                    };

                    // As with the update path, the cached query's WHERE is overwritten with the
                    // key-bound condition, the key alone without a stored filter.
                    query.WhereClause = criteria;
                }
            }

            // The option is applied after the FROM and WHERE swap, just before translation reads
            // the swapped clauses.
            expContext.WithOption(new ExpressionContextOption(true, false, false));

            SqlAbstractSyntaxTree.Translator.Translate(query, expContext);

            string error = null;
            int count = 0;
            try
            {
                var command = expContext.RelationalCommandBuilder.Build();
                var param = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => e.InvariantName, e => (object)expContext.ParameterValueProvider));

                var result = await command.ExecuteScalarAsync(param);
                count = int.Parse(result.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to execute report schedule lock command");
                error = Localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message);
            }

            // Both clauses are put back after the try/catch, so later calls see the stored FROM
            // and WHERE again.
            query.FromClause = oldFrom;
            query.WhereClause = oldWhere;

            return (count, error);
        }

        #endregion Exceute Command Entity

        /// <summary>
        /// Builds a SelectContext over the command's sheets whose predicate is the translated
        /// stored WHERE. The translation shares the caller's parameter name generator, the
        /// parameter values go into the caller's context, and the returned context is a new one
        /// from SelectRows.
        /// </summary>
        public async Task<SelectContext> BuildPermissionContext(SelectContext context, CommandEntity entity)
        {
            var dataSheets = new List<DataSheetEntity>();

            var paramNameGenerator = context.ParameterNameGenerator;

            var select = entity.AstPackage().Query as SelectStatement;
            Check.NotNull(select, nameof(select));

            var querySpecification = select.QueryExpression as QuerySpecification;
            Check.NotNull(querySpecification, nameof(querySpecification));

            // Sheets come from the template cache as in ParseEntityAsync, including the second
            // template for DataAcquisitionByConfig commands with a positive TemplateId.
            var cache = DbContextProvider.GetService<ITemplateCache>();
            var template = await cache.GetTemplateAsync(entity.Owner);
            dataSheets.AddRange(template.DataSheets);
            if (entity.Type == (int)SelfCommandType.DataAcquisitionByConfig && entity.TemplateId > 0)
            {
                var other = await cache.GetTemplateAsync(entity.TemplateId);
                dataSheets.AddRange(other.DataSheets);
            }

            Func<SqlFragment, bool> predicate = (node) =>
            {
                if (node is ColumnReferenceExpression crefNode
                    && crefNode.TableId > 0 && crefNode.ColumnId > 0)
                {
                    return true;
                }
                return false;
            };

            // The stored WHERE must be present, because WhereClause.SearchCondition is read
            // without a null check. Only column references with both a positive TableId and a
            // positive ColumnId select sheets here.
            var columns = SqlAbstractSyntaxTree.Corrector.Extract(querySpecification.WhereClause.SearchCondition, predicate).OfType<ColumnReferenceExpression>().ToList();
            var tables = columns.Select(e => e.TableId).ToHashSet();
            // Sheets the WHERE does not reference are dropped, except those with Type 0, which
            // SelectRows looks for.
            dataSheets = dataSheets.Where(e => tables.Contains(e.Id) || e.Type == 0).ToList();

            var expContext =
                SqlAbstractSyntaxTree.CreateContext()
                .WithModel(dataSheets);
            expContext.WithParameterNameGenerator(paramNameGenerator);
            expContext.WithOption(new ExpressionContextOption(true, false, false));

            // Only the WHERE search condition is translated, producing SQL text and its parameters
            // in the context's command builder.
            SqlAbstractSyntaxTree.Translator.Translate(querySpecification.WhereClause.SearchCondition, expContext);

            // The SQL expression builder is resolved from the EF Core context's own services, not
            // through DbContextProvider.GetService like the other services here.
            var expressionBuilder = DbContextProvider.Context.GetService<ISqlExpressionBuilder>();

            var command = expContext.RelationalCommandBuilder.Build();
            var ownerContext = SelectRows(entity, dataSheets, context.ParameterNameGenerator, expressionBuilder);
            // The translated text goes in as a raw SQL fragment predicate, so it refers to tables
            // only by the names SelectRows gives its table expressions.
            var predicateSql = expressionBuilder.ExpressionFactory.Fragment(command.CommandText);
            ownerContext.SelectExpression.ApplyPredicate(predicateSql);
            // Each translated parameter is copied into the caller's context; the returned
            // context's own parameter dictionary stays empty.
            foreach (var param in command.Parameters)
            {
                AddParameter(expContext, expressionBuilder, param, context);
            }

            return ownerContext;
        }

        /// <summary>
        /// Gets the name, type and value of a translated parameter and skips it when the name is
        /// null. TryAdd keeps the first value when the name is already present, while
        /// DetachParameters still gains an entry each time.
        /// </summary>
        private void AddParameter(ExpressionContext expContext, ISqlExpressionBuilder expressionBuilder, IRelationalParameter parameter, SelectContext context)
        {
            (string paraName, var type, object value) = expContext.ParameterValueProvider.GetDbParameter(parameter);

            if (paraName == null)
            {
                return;
            }

            var expressionFactory = expressionBuilder.ExpressionFactory;
            ((IDictionary<string, object>)context.ParameterValues)
                .TryAdd(paraName, value);
            context.DetachParameters.Add(new ExtSqlParameterExpression(paraName, expressionFactory.FindMapping(type), true));
        }

        /// <summary>
        /// Builds a SELECT over the owner's Type 0 sheet with the owner's other non-Type 0 sheets
        /// inner-joined on equal id columns. When sheets of TemplateId are present, it also joins a
        /// template sheet with Type 0 or 3 on 1 = 1, and, if that sheet has Type 0, the template's
        /// other sheets on its id column.
        /// </summary>
        private SelectContext SelectRows(CommandEntity command, IList<DataSheetEntity> sheets, IParameterNameGenerator paramNameGenerator, ISqlExpressionBuilder expressionBuilder)
        {
            var expressionFactory = expressionBuilder.ExpressionFactory;

            var parameters = new Dictionary<string, object>();
            // The select starts with a null projection; tables are added to it through the
            // SelectFromTable calls below.
            SelectExpression rowsSelectExpression = expressionFactory.Select((SqlExpression)null);
            // The new context gets its own empty parameter dictionary and shares the caller's name
            // generator.
            var context = new SelectContext(rowsSelectExpression, parameters, paramNameGenerator);

            var currentSheets = sheets.Where(e => e.Owner == command.Owner).ToList();
            // templateSheets holds the sheets owned by TemplateId; when no loaded sheet has that
            // Owner, the template joins are skipped.
            var templateSheets = sheets.Where(e => e.Owner == command.TemplateId).ToList();
            var booleanMapping = expressionFactory.FindMapping(typeof(bool));

            // A Type 0 sheet owned by the command must exist, since a null here fails on the next
            // line. Each joined sheet also needs a child field whose NormalizedId equals
            // (int)DefinedColumn.Id, or First throws.
            var thisMasterSheet = currentSheets.FirstOrDefault(e => e.Type == 0);
            var table0Exp = new ExtSqlTableExpression(thisMasterSheet.Id, thisMasterSheet.TableName, thisMasterSheet.TableName);
            var normalizedRid = (int)DefinedColumn.Id;
            var currentPrimaryKeyField = thisMasterSheet.Children.First(e => e.NormalizedId == normalizedRid);
            var currentPrimaryKeyColExp = new ExtSqlColumnExpression(currentPrimaryKeyField.Id, currentPrimaryKeyField.Column, table0Exp, normalizedRid);
            expressionBuilder.SelectFromTable(rowsSelectExpression, table0Exp);
            // Further Type 0 sheets of the owner are left out by the Type filter; every other
            // owner sheet joins on its id column equalling that of the Type 0 sheet.
            foreach (var sheet in currentSheets.Where(e => e.Id != thisMasterSheet.Id && e.Type != 0))
            {
                var currentPrimaryKeyFieldCurrent = sheet.Children.First(e => e.NormalizedId == normalizedRid);
                var tableExp = new ExtSqlTableExpression(sheet.Id, sheet.TableName, sheet.TableName);
                var colExp = new ExtSqlColumnExpression(currentPrimaryKeyFieldCurrent.Id, currentPrimaryKeyFieldCurrent.Column, tableExp, normalizedRid);
                SqlBinaryExpression joinSql = expressionFactory.MakeBinary(ExpressionType.Equal, currentPrimaryKeyColExp, colExp, booleanMapping);
                expressionBuilder.SelectFromTable(rowsSelectExpression, new InnerJoinExpression(tableExp, joinSql));
            }

            if (templateSheets.Any())
            {
                // The first template sheet with Type 0 or Type 3 is chosen; when none exists
                // masterConfigSheet is null and the next line fails.
                var masterConfigSheet = templateSheets.FirstOrDefault(e => e.Type == 0 || e.Type == 3);
                var masterConfigSheetExp = new ExtSqlTableExpression(masterConfigSheet.Id, masterConfigSheet.TableName, masterConfigSheet.TableName);
                // The 1 = 1 condition makes this an inner join with no restriction, pairing every
                // row built so far with every row of the template sheet.
                SqlBinaryExpression joinAlwaysTrueSql = expressionFactory.MakeBinary(ExpressionType.Equal, expressionFactory.Constant(1, expressionFactory.FindMapping(typeof(int))), expressionFactory.Constant(1, expressionFactory.FindMapping(typeof(int))), booleanMapping);
                expressionBuilder.SelectFromTable(rowsSelectExpression, new InnerJoinExpression(masterConfigSheetExp, joinAlwaysTrueSql));

                // ensure join uses primary key
                if (masterConfigSheet.Type == 0)
                {
                    // Only a Type 0 template sheet gets the other template sheets joined, and
                    // currentPrimaryKeyField is reused for its id field; with a Type 3 sheet the
                    // remaining template sheets are not joined.
                    currentPrimaryKeyField = masterConfigSheet.Children.First(e => e.NormalizedId == normalizedRid);
                    var currentPrimaryKeyColExpCurr = new ExtSqlColumnExpression(currentPrimaryKeyField.Id, currentPrimaryKeyField.Column, masterConfigSheetExp, normalizedRid);
                    foreach (var sheet in templateSheets.Where(e => e.Id != masterConfigSheet.Id && e.Type != 0))
                    {
                        var currentPrimaryKeyFieldCurrent = sheet.Children.First(e => e.NormalizedId == normalizedRid);
                        var tableExp = new ExtSqlTableExpression(sheet.Id, sheet.TableName, sheet.TableName);
                        var colExp = new ExtSqlColumnExpression(currentPrimaryKeyFieldCurrent.Id, currentPrimaryKeyFieldCurrent.Column, tableExp, normalizedRid);
                        SqlBinaryExpression joinSql = expressionFactory.MakeBinary(ExpressionType.Equal, currentPrimaryKeyColExpCurr, colExp, booleanMapping);
                        expressionBuilder.SelectFromTable(rowsSelectExpression, new InnerJoinExpression(tableExp, joinSql));
                    }
                }
            }

            return context;
        }
    }
}
