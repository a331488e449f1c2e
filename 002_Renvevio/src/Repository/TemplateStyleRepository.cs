/*
 * Style actions are stored and reordered per template, and their condition text is turned into the
 * forms the rest of the code reads. ParseEntityAsync parses Filter against the template's sheets
 * and fields and keeps the tree in the entity's AstPackage().Where. BuildExpression then derives
 * Expression and ReferenceFields from that same tree. ReverseEntityAsync goes the other way, from
 * the stored tree back to RawFilter text through a translator, and does nothing while
 * AstPackage().Where is null. Compression and decompression of the entity are passed to the
 * serializer, and the write methods stage their changes on CurrentContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Zennemex.Renvevio.Sql.Ast;

using Renvevio.Options;
using Renvevio.DomainModels;
using Renvevio.Expressions;
using Renvevio.Interfaces;
using Renvevio.Logging;
using Renvevio.Services;

namespace Renvevio.Repository
{
    /// <summary>
    /// Style actions of a template: a condition (Filter) over the template's fields that, when it
    /// holds for a row, applies the action's style. The condition is kept parsed (AstFilter), as
    /// readable text (RawFilter) and as the web form the designer evaluates (Expression, with the
    /// columns it reads in ReferenceFields).
    /// </summary>
    internal class TemplateStyleRepository : RepositoryBase, ITemplateStyleRepository
    {
        /// <summary>
        /// Produces the user-facing messages that ParseEntityAsync returns on failure.
        /// </summary>
        private readonly IStringLocalizer _localizer;
        /// <summary>
        /// Supplies the parser, the resolver, the translator and the reference-field extraction
        /// used on the condition tree.
        /// </summary>
        private readonly ISqlAbstractSyntaxTree _sqlAbstractSyntaxTree;
        /// <summary>
        /// Handles CompressEntityAsync and DecompressEntityAsync; this class adds nothing around
        /// those calls.
        /// </summary>
        private readonly IExpressionFragmentSerializer _serializer;

        public TemplateStyleRepository(ILogger<TemplateStyleRepository> logger,
            IDbContextProvider provider,
            IStringLocalizer localizer,
            ISqlAbstractSyntaxTree sqlAbstractSyntaxTree,
            IExpressionFragmentSerializer serializer) : base(logger, provider)
        {
            _localizer = localizer;
            _sqlAbstractSyntaxTree = sqlAbstractSyntaxTree;
            _serializer = serializer;
        }

        public async Task AddStyleActionAsync(TemplateStyleActionEntity entity)
        {
            // One id is drawn from the generator. The Seq query below casts to int? so that
            // MaxAsync returns null instead of throwing for a template with no actions; existing
            // Seqs 0, 2 and 3 give 4.
            entity.Id = await CreateGenerator<TemplateStyleActionEntity>(1).NextAsync();
            // Seq is one past the highest Seq of the template's style actions, 0 for the first.
            entity.Seq = ((await CurrentContext.Set<TemplateStyleActionEntity>()
                .Where(e => e.Owner == entity.Owner)
                .MaxAsync(e => (int?)e.Seq)) ?? -1) + 1;
            await AddAsync(entity);
        }

        public async Task UpdateStyleActionAsync(TemplateStyleActionEntity entity)
        {
            var entry = Update(entity);
            // Id, Owner and Seq never change here; Seq only through UpdateStyleActionSeqAsync.
            entry.Property(e => e.Id).IsModified = false;
            entry.Property(e => e.Owner).IsModified = false;
            entry.Property(e => e.Seq).IsModified = false;
            // Nothing is read or written here; the update is only staged on the context.
            await Task.CompletedTask;
        }

        public async Task PatchStyleActionAsync(int id, int state)
        {
            // An id with no action is ignored without an error; otherwise a state of 5 gives true
            // and 0 gives false.
            var entity = await CurrentContext.Set<TemplateStyleActionEntity>().Where(e => e.Id == id).FirstOrDefaultAsync();
            if (entity != null)
            {
                // Any non-zero state enables the action.
                entity.State = state != 0;
                Update(entity).Property(e => e.State).IsModified = true;
            }
        }

        public async Task UpdateStyleActionSeqAsync(TemplateStyleActionEntity entity)
        {
            // Projects only Id and Seq of all actions of the same template, ordered by their
            // current Seq, as the input to UpdateEntitySeq.
            var list = await CurrentContext.Set<TemplateStyleActionEntity>().AsQueryable()
                .Where(e => e.Owner == entity.Owner)
                .OrderBy(e => e.Seq)
                .Select(e => new TemplateStyleActionEntity { Id = e.Id, Seq = e.Seq })
                .ToListAsync();

            var type = typeof(TemplateStyleActionEntity);
            UpdateEntitySeq(entity, list, type.GetProperty("Id"), type.GetProperty("Seq"), e =>
            {
                // Only Seq is written when reordering.
                CurrentContext.Entry(e).Property(p => p.Seq).IsModified = true;
            });
        }

        /// <summary>
        /// Parses the condition against the template's sheets and fields and builds its stored
        /// forms. Returns null on success, otherwise a localized message.
        /// </summary>
        public async Task<string> ParseEntityAsync(TemplateStyleActionEntity entity)
        {
            // Only the sheet and field columns the parser and resolver need are projected, which
            // keeps the model small.
            var sheets = await GetTemplateSheetAndFieldsAsync(
                e => e.Owner == entity.Owner,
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

            // The same context object is used first for name resolution and later, after Reset,
            // for translation in BuildExpression.
            var context = _sqlAbstractSyntaxTree.CreateContext().WithModel(sheets);
            entity.WithAttribute(context);
            // Any previous condition is cleared first, so a blank Filter ends with no condition
            // and a rejected Filter leaves none in the package.
            entity.AstPackage().Where = null;

            if (!string.IsNullOrWhiteSpace(entity.Filter))
            {
                // The trimmed text is parsed with the search-condition rule, the kind of boolean
                // condition a WHERE clause takes; a syntax error gives null.
                var node = _sqlAbstractSyntaxTree.Parser.Parse(entity.Filter.Trim(), (int)ParserRuleType.SearchCondition, _logger);
                if (node is null)
                {
                    return _localizer.GetString(LoggingEvents.ParseExpressionFailed, "样式条件表达式");
                }

                // Binds the identifiers in the tree to the template's sheets and fields; a
                // non-null report from ReportUnknownIdentifier becomes the detail of the returned
                // message.
                var refs = _sqlAbstractSyntaxTree.Resolver.Resolve(context.WithAstNode(node));
                var error = _sqlAbstractSyntaxTree.ReportUnknownIdentifier(refs);
                if (error is not null)
                {
                    return _localizer.GetString(LoggingEvents.UnknownIdentifier, "样式条件表达式", error);
                }

                // The tree is stored only after it has both parsed and resolved.
                entity.AstPackage().Where = node;
            }

            // This also runs for a blank Filter, where it clears Expression and ReferenceFields.
            BuildExpression(entity, context);
            return null;
        }

        public async Task ReverseEntityAsync(TemplateStyleActionEntity entity, IExpressionTreeReverseTranslator translator)
        {
            var where = entity.AstPackage().Where;
            if (where is null)
            {
                _logger.LogDebug("TemplateStyleActionEntity id = {id}, no condition to reverse", entity.Id);
                return;
            }

            // The sheets named by the stored referenced fields, or all sheets of the template.
            var sheets = await GetSheetAndFieldsAsync(entity.ReferenceFields);
            // If the stored ReferenceFields match no sheet, the method falls back to every sheet
            // of the template, with a smaller set of field columns.
            if (!sheets.Any())
            {
                sheets = await GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner,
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

            // The translator instance is changed here and keeps these sheets after the call.
            translator.DataSheets = sheets;
            entity.RawFilter = translator.Translate(where);
        }

        public void FormatEntityOutput(TemplateStyleActionEntity entity)
        {
            entity.RawFilter = RemoveHtmlLabel(entity.RawFilter);
        }

        /// <summary>
        /// Both serializer calls pass their arguments through unchanged; slave defaults to 2.
        /// </summary>
        public Task CompressEntityAsync(TemplateStyleActionEntity entity) => _serializer.CompressEntityAsync(entity);

        public Task DecompressEntityAsync(TemplateStyleActionEntity entity, int slave = 2) => _serializer.DecompressEntityAsync(entity, slave);

        /// <summary>
        /// The condition in the designer's form, and the fields it reads.
        /// </summary>
        private void BuildExpression(TemplateStyleActionEntity entity, ExpressionContext context)
        {
            // A Where that is null or not a SqlFragment clears both derived values.
            if (!(entity.AstPackage().Where is SqlFragment where))
            {
                entity.Expression = null;
                entity.ReferenceFields = null;
                return;
            }

            // Reset clears the state left over from parsing. The options and the web translator
            // plugin then make the same context emit the designer's form of the condition.
            context.Reset();
            context.WithOption(new ExpressionContextOption(disableAll: true))
                .WithTranslatorPlugin(new ExpressionWebTranslator());
            _sqlAbstractSyntaxTree.Translator.Translate(where, context);

            // The translation is written into the context's RelationalCommandBuilder, so the text
            // can only be read after Translate has run.
            entity.Expression = context.RelationalCommandBuilder.Build().CommandText;
            // The referenced fields come from the tree itself, not from the generated text.
            entity.ReferenceFields = _sqlAbstractSyntaxTree.ExtractReferenceFields(where);
            _logger.LogDebug("TemplateStyleActionEntity id = {id}, condition {expression}", entity.Id, entity.Expression);
        }
    }
}
