/*
 * Stores and prepares email templates. It covers loading, adding, updating and reordering template
 * rows, where the order is kept per owner in Seq and the recipient lists are comma-separated user
 * ids resolved to names. It also moves each template's SQL-like expressions through a pipeline.
 * ParseEntityAsync turns the Filter, Subject and Body text into syntax trees and builds a query.
 * CompressEntityAsync packs the trees into binary blobs, and DecompressEntityAsync unpacks them
 * again. ReverseUpdateEntityAsync renders the trees back to text. CheckEmailEntityAstCommandAsync
 * reads the expression context that ParseEntityAsync attached to the same entity, so it must run
 * after it. The one shared Stopwatch is used only for timing log lines.
 */
namespace Renvevio.Repository;

public class TemplateEmailRepository : RepositoryBase, ITemplateEmailRepository
{
    /// <summary>
    /// Shared by every call on this instance and never reset, so each method records
    /// ElapsedMilliseconds at its start and logs only the difference from that value.
    /// </summary>
    readonly Stopwatch _stopwatch = new Stopwatch();
    
    public TemplateEmailRepository(
        ILogger<TemplateEmailRepository> logger,
        IDbContextProvider provider) :
        base(logger, provider)
    {
    }
    #region API

    /// <summary>
    /// Returns the first template that matches, or null. It also fills AddressName and CopyName
    /// from the comma-separated ids in Address and Copy.
    /// </summary>
    public async Task<TemplateEmailEntity?> GetEmailAsync(Expression<Func<TemplateEmailEntity, bool>> predicate, bool tracking)
    {
        IQueryable<TemplateEmailEntity> expression = CurrentContext.Set<TemplateEmailEntity>().AsQueryable().Where(predicate);
        // With tracking off, the returned entity is detached, so later Update calls attach it
        // again instead of reusing a tracked instance.
        if (!tracking)
            expression = expression.AsNoTracking();

        var entity = await expression.FirstOrDefaultAsync();
        if (entity != null)
        {
            // Both lists start empty so that the user query below still works when Address or Copy
            // is null or empty.
            var Address = new List<int>();
            var Copy = new List<int>();
            if (!string.IsNullOrEmpty(entity.Address))
            {
                // Splits the text on commas and drops empty pieces, so "3,,7," gives [3, 7]. A
                // piece that is not a number makes int.Parse throw a FormatException.
                Address = entity.Address.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            }
            if (!string.IsNullOrEmpty(entity.Copy))
            {
                Copy = entity.Copy.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            }
            // One query fetches the names for both the address ids and the copy ids. The two name
            // lists are then sliced from this result in memory.
            var dicUser = await CurrentContext.Set<UserEntity>().AsNoTracking().Where(e => Address.Contains(e.Id) || Copy.Contains(e.Id))
                .Select(e => new IdNameUnitEntity
                {
                    Id = e.Id,
                    Name = e.Name
                }).Distinct().ToListAsync();

            // When the WorkflowUser bit is set in ApplyTime, the Address ids are WorkflowUserType
            // values rather than user ids (see GetEmailEntityWorkFlowAddressAsync). They are
            // therefore kept with empty names instead of being looked up.
            if ((entity.ApplyTime & (int)UserCtrlType.WorkflowUser) != 0)
            {
                entity.AddressName = entity.Address.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(e => new IdNameUnitEntity()
                {
                    Id = Convert.ToInt32(e),
                    Name = string.Empty
                }).ToList();
            }
            else
            {
                entity.AddressName = dicUser.Where(e => Address.Contains(e.Id.Value)).ToList();
            }

            // Copy recipients are always real user ids, whatever the ApplyTime flag says.
            entity.CopyName = dicUser.Where(e => Copy.Contains(e.Id.Value)).ToList();
        }

        return entity;
    }

    /// <summary>
    /// Assigns a new generated Id and puts the template at the end of its owner's Seq order. It
    /// then queues the insert through AddAsync.
    /// </summary>
    public async Task AddEmailAsync(TemplateEmailEntity entity)
    {
        // A non-zero incoming Id marks the entity as a copy of an existing template. It must be
        // read before the Id is overwritten.
        var copy = entity.Id != 0;
        entity.Id = await CreateGenerator<TemplateEmailEntity>().NextAsync();

        if (copy)
        {
            var end = new char[] { ' ', '-', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
            // Strips trailing spaces, hyphens and digits, so "Weekly-3" and "Weekly-3-120" both
            // reduce to "Weekly". The name becomes "Weekly-" followed by a hash value and the new
            // Id.
            var head = entity.Name.TrimEnd(end);
            var other = (Math.Abs(Guid.NewGuid().GetHashCode()).ToString() + entity.Id.ToString());
            // If the whole name was digits, hyphens or spaces, head is empty and the name is the
            // generated suffix alone.
            entity.Name = (string.IsNullOrEmpty(head) ? other : head + "-" + other);
        }

        // Seq is the owner's highest Seq plus one. With no rows, MaxAsync on the nullable
        // projection gives null, which becomes -1 and then 0.
        entity.Seq =  ((await CurrentContext.Set<TemplateEmailEntity>().Where(e => e.Owner == entity.Owner)
            .MaxAsync(e => (int?)e.Seq)) ?? -1) + 1;

        await AddAsync(entity);
    }

    /// <summary>
    /// Marks the entity for update while keeping Id, Owner, Seq, CreateUser and CreateDate as
    /// stored. Reordering goes through UpdateTemplateEmailSeqAsync instead.
    /// </summary>
    public async Task UpdateEmailAsync(TemplateEmailEntity entity)
    {
        var entry = Update(entity);
        entry.Property(e => e.Id).IsModified = false;
        entry.Property(e => e.Owner).IsModified = false;
        entry.Property(e => e.Seq).IsModified = false;
        entry.Property(e => e.CreateUser).IsModified = false;
        entry.Property(e => e.CreateDate).IsModified = false;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Sets the enabled flag from an integer: any non-zero state becomes true and 0 becomes false.
    /// A missing id is silently ignored.
    /// </summary>
    public async Task PatchTemplateEmailAsync(int id, int state)
    {
        var entity = await CurrentContext.Set<TemplateEmailEntity>().Where(e => e.Id == id).FirstOrDefaultAsync();
        if (entity != null)
        {
            entity.State = state != 0; // patch
            Update(entity).Property(e => e.State).IsModified = true;
        }
    }

    /// <summary>
    /// Loads only Id and Seq for every template of the entity's owner, in Seq order. It passes
    /// them, with the Id and Seq properties found by reflection, to UpdateEntitySeq.
    /// </summary>
    public async Task UpdateTemplateEmailSeqAsync(TemplateEmailEntity entity)
    {
        var wc = await CurrentContext.Set<TemplateEmailEntity>().AsQueryable().Where(e => e.Owner == entity.Owner).OrderBy(d => d.Seq).Select(e => new TemplateEmailEntity()
        {
            Id = e.Id,
            Seq = e.Seq
        }).ToListAsync();

        var type = typeof(TemplateEmailEntity);
        var t = type.GetProperty("Id");
        var s = type.GetProperty("Seq");

        // The callback flags only Seq as modified on each entity it receives, so a reorder writes
        // no other column.
        UpdateEntitySeq(entity, wc, t, s, e =>
        {
            CurrentContext.Entry(e).Property(p => p.Seq).IsModified = true;
        });
    }

    /// <summary>
    /// part is a bit mask of ExpressionPartFlag values. Each selected blob is unpacked only when it
    /// is non-null, so an unselected or empty part leaves its object property unchanged.
    /// </summary>
    public async Task DecompressEntityAsync(TemplateEmailEntity entity, int part)
    {
        _stopwatch.Start();
        var timestart = _stopwatch.ElapsedMilliseconds;

        if ((part & (int)ExpressionPartFlag.QueryObject) != 0 && entity.AstQuery != null)
        {
            // The query was stored wrapped in a StatementList (see CompressEntityAsync), so the
            // first statement is unwrapped here.
            var obj = SqlAbstractSyntaxTree.DecompressFromXmlBinary<StatementList>(entity.AstQuery);
            entity.ExpressionQueryObject = obj?.Statements?.FirstOrDefault();

            // The logged timecost is measured from the start of this call, so later parts report
            // running totals rather than their own cost.
            var timecost = _stopwatch.ElapsedMilliseconds - timestart;
            Logger.LogInformation($"Decompress query object finished, timecost=[{timecost}ms]");
        }
        if ((part & (int)ExpressionPartFlag.FilterObject) != 0 && entity.AstFilter != null)
        {
            // Where and Having share one blob, so both are restored together.
            var obj = SqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(entity.AstFilter);
            entity.ExpressionWhereObject = obj.Where;
            entity.ExpressionHavingObject = obj.Having;

            var timecost = _stopwatch.ElapsedMilliseconds - timestart;
            Logger.LogInformation($"Decompress filter object finished, timecost=[{timecost}ms]");
        }
        if ((part & (int)ExpressionPartFlag.SubjectObject) != 0 && entity.AstSubject != null)
        {
            var obj = SqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(entity.AstSubject);
            entity.ObjectSubject = obj.Fragment;

            var timecost = _stopwatch.ElapsedMilliseconds - timestart;
            Logger.LogInformation($"Decompress subject object finished, timecost=[{timecost}ms]");
        }
        if ((part & (int)ExpressionPartFlag.BodyObject) != 0 && entity.AstBody != null)
        {
            var obj = SqlAbstractSyntaxTree.DecompressFromXmlBinary<SqlExpressions>(entity.AstBody);
            entity.ObjectBody = obj.Fragment;

            var timecost = _stopwatch.ElapsedMilliseconds - timestart;
            Logger.LogInformation($"Decompress body object finished, timecost=[{timecost}ms]");
        }

        _stopwatch.Stop();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Turns the stored filter, subject and body trees back into text through the given translator.
    /// The translator first gets the sheet and field model these need.
    /// </summary>
    public async Task ReverseUpdateEntityAsync(TemplateEmailEntity entity, IExpressionTreeReverseTranslator translator)
    {
        // First tries the sheets named in ReferenceFields. If none are found, it falls back to
        // every template sheet of the owner.
        var dataSheetModelEntities = await GetSheetAndFieldsAsync(new string[] { entity.ReferenceFields });
        if (!dataSheetModelEntities.Any())
        {
            Expression <Func<DataSheetEntity, DataSheetEntity>> dataFormModelExpression = e => new DataSheetEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                Type = e.Type,
                TableName = e.TableName,
                Name = e.Name
            };

            Expression<Func<DataFieldEntity, DataFieldEntity>> dataFieldModelExpression = e => new DataFieldEntity
            {
                Id = e.Id,
                Owner = e.Owner,
                BaseType = e.BaseType,
                Column = e.Column,
                Name = e.Name
            };

            dataSheetModelEntities = await GetTemplateSheetAndFieldsAsync(e => e.Owner == entity.Owner, dataFormModelExpression, dataFieldModelExpression);
        }

        translator.DataSheets = dataSheetModelEntities;

        // If either part exists, both are translated, and the Having part is appended with the
        // translator's HavingFragment between them. An empty Having result leaves only the Where
        // text.
        if (entity.ExpressionWhereObject != null || entity.ExpressionHavingObject != null)
        {
            var filter = translator.Translate(entity.ExpressionWhereObject);
            var having = translator.Translate(entity.ExpressionHavingObject);
            if (!string.IsNullOrEmpty(having))
            {
                entity.RawFilter = filter + translator.HavingFragment + having;
            }
            else
            {
                entity.RawFilter = filter;
            }
        }

        if (entity.ObjectSubject != null)
        {
            // Subject and Body are rendered only when they are SelectScalarExpression nodes. Other
            // fragment types keep their previous raw text.
            if (entity.ObjectSubject is SelectScalarExpression subject)
            {
                entity.RawSubject = translator.Translate(subject.Expression);
            }
        }

        if (entity.ObjectBody != null)
        {
            if (entity.ObjectBody is SelectScalarExpression body)
            {
                entity.RawBody = translator.Translate(body.Expression);
            }
        }
    }


    /// <summary>
    /// Parses the template's Filter, Subject and Body text against the owner's sheet schema. It
    /// then builds the FROM clause and the full query tree. It returns a localized error message on
    /// the first failure, or null on success.
    /// </summary>
    public async Task<string?> ParseEntityAsync(TemplateEmailEntity entity)
    {
        _stopwatch.Start();
        var timestart = _stopwatch.ElapsedMilliseconds;
        // get schema
        Expression<Func<DataSheetEntity, DataSheetEntity>> dex = e => new DataSheetEntity
        {
            Id = e.Id,
            Owner = e.Owner,
            Type = e.Type,
            TableName = e.TableName,
            Name = e.Name
        };

        Expression<Func<DataFieldEntity, DataFieldEntity>> def = e => new DataFieldEntity
        {
            Id = e.Id,
            Owner = e.Owner,
            BaseType = e.BaseType,
            Column = e.Column,
            Name = e.Name,
            NormalizedId = e.NormalizedId
        };
        // The field projection includes NormalizedId, which the resolver below may use to match
        // identifiers.
        IList<DataSheetEntity> entities = await GetTemplateSheetAndFields(e => 
            e.Owner == entity.Owner, dex, def);

        // build context
        var expContext = (SqlAbstractSyntaxTree.CreateContext()).WithModel(entities);
        // Attaches the context to the entity so that CheckEmailEntityAstCommandAsync can fetch it
        // later through Attribute<ExpressionContext>().
        entity.WithAttribute(expContext);

        var timecost = _stopwatch.ElapsedMilliseconds - timestart;
        Logger.LogInformation($"Prepare datasheets data of context finished, count=[{entities.Count}],timecost=[{timecost}ms]");

        // extract expressions
        if (!string.IsNullOrWhiteSpace(entity.Filter))
        {
            entity.Filter = entity.Filter.Trim(' ', '\t', '\r', '\n');
            string? error = null;
            var where = string.Empty;
            var having = string.Empty;
            // Splits on the first "having", ignoring case. For "a > 1 having sum(b) > 2", index is
            // 6, where is "a > 1" and having is " sum(b) > 2", since the 6 skips the keyword.
            var index = entity.Filter.IndexOf("having", StringComparison.OrdinalIgnoreCase);
            if (index != -1)
            {
                where = index > -1 ? entity.Filter[..index].TrimEnd(' ', '\t', '\r', '\n') : entity.Filter;
                having = index > -1 ? entity.Filter[(index + 6)..] : string.Empty;
            }
            else
            {
                where = entity.Filter;
            }

            if (!string.IsNullOrWhiteSpace(where))
            {
                // Where and Having are parsed in Boolean mode. Each must both parse and resolve
                // every identifier against the schema, or its own error message is returned.
                if (SqlAbstractSyntaxTree.Parser.Parse(where, ExpressionContextMode.Boolean, Logger) is not SqlFragment expr)
                {
                    return Localizer.GetString(LoggingEvents.ParseExpressionFailed, "筛选条件表达式");
                }
                var rsv1 = SqlAbstractSyntaxTree.Resolver.Resolve(expContext.WithAstNode(expr));
                error = SqlAbstractSyntaxTree.ReportUnknownIdentifier(rsv1);
                if (error != null)
                {
                    return Localizer.GetString(LoggingEvents.UnknownIdentifier, "筛选条件表达式", error);
                }
                // The tree is stored only after both checks pass, so a failed parse leaves any
                // earlier ExpressionWhereObject in place.
                entity.ExpressionWhereObject = expr;
            }

            if (!string.IsNullOrWhiteSpace(having))
            {
                if ((SqlAbstractSyntaxTree.Parser.Parse(having, ExpressionContextMode.Boolean, Logger)) is not SqlFragment expr)
                {
                    return Localizer.GetString(LoggingEvents.ParseExpressionFailed, "Having表达式");
                }
                var rsv2 = SqlAbstractSyntaxTree.Resolver.Resolve(expContext.WithAstNode(expr));
                error = SqlAbstractSyntaxTree.ReportUnknownIdentifier(rsv2);
                if (error != null)
                {
                    return Localizer.GetString(LoggingEvents.UnknownIdentifier, "Having表达式", error);
                }
                entity.ExpressionHavingObject = expr;
            }
        }

        if (!string.IsNullOrWhiteSpace(entity.Subject))
        {
            // Subject and Body are parsed as a single select-list element. If parsing gives no
            // SqlFragment, the text is skipped with no error, and only unknown identifiers produce
            // a message.
            if (SqlAbstractSyntaxTree.Parser.Parse(entity.Subject, p => p.select_list_elem(), Logger) is SqlFragment expr)
            {
                var resolver = SqlAbstractSyntaxTree.Resolver.Resolve(expContext.WithAstNode(expr));
                var error = SqlAbstractSyntaxTree.ReportUnknownIdentifier(resolver);
                if (error != null)
                {
                    return Localizer.GetString(LoggingEvents.UnknownIdentifier, "Subject输出表达式", error);
                }
                entity.ObjectSubject = expr;
            }
        }

        if (!string.IsNullOrWhiteSpace(entity.Body))
        {
            if (SqlAbstractSyntaxTree.Parser.Parse(entity.Body, p => p.select_list_elem(), Logger) is SqlFragment expr)
            {
                var resolver = SqlAbstractSyntaxTree.Resolver.Resolve(expContext.WithAstNode(expr));
                var error = SqlAbstractSyntaxTree.ReportUnknownIdentifier(resolver);
                if (error != null)
                {
                    return Localizer.GetString(LoggingEvents.UnknownIdentifier, "Body输出表达式", error);
                }
                entity.ObjectBody = expr;
            }
        }

        timecost = _stopwatch.ElapsedMilliseconds - timestart;
        Logger.LogInformation($"Parse expressions finished, timecost=[{timecost}ms]");

        // The sheet with Type 0 becomes the only table in the FROM clause, and its TableName is
        // written as a double-quoted identifier.
        var first = entities.FirstOrDefault(e => e.Type == 0) as DataSheetEntity;
        entity.ExpressionFromObject = new FromClause
        {
            TableReferences = new List<TableReference>{
                new TableReferenceExpression
                {
                    TableId = first.Id,
                    MultiPartIdentifier = new MultiPartIdentifier
                    {
                        Identifiers = new List<Identifier> {
                            new Identifier { QuoteType = QuoteType.DoubleQuote, Value = first.TableName }
                        }
                    }
                }
            }
        };

        // Built last because it reads the FROM, filter, subject and body trees set on the entity
        // above.
        entity.ExpressionQueryObject = SqlAbstractSyntaxTree.BuildQueryExpression(entity);

        timecost = _stopwatch.ElapsedMilliseconds - timestart;
        Logger.LogInformation($"Parse entity finished, timecost=[{timecost}ms]");

        return null;
    }

    /// <summary>
    /// Test-runs the built query against the database, fetching at most one row. It returns a
    /// localized message if building or executing the command fails, or null otherwise.
    /// </summary>
    public async Task<string?> CheckEmailEntityAstCommandAsync(TemplateEmailEntity entity, UserContext profile)
    {
        var select = entity.ExpressionQueryObject as SelectStatement;
        Check.NotNull(select, nameof(select));
        var query = select.QueryExpression as QuerySpecification;
        Check.NotNull(query, nameof(query));

        // set context for checking
        var expContext = entity.Attribute<ExpressionContext>();
        Check.NotNull(expContext, nameof(expContext));

        // The original clauses are saved so that the finally block can put them back. The query
        // tree is shared with the entity and is compressed or executed later.
        var oldPagination = query.OffsetClause;
        var oldOrderBy = query.OrderByClause;
        // ORDER BY 1 with OFFSET 0 FETCH 1 limits the check to a single row.
        query.OrderByClause = new OrderByClause()
        {
            OrderByElements = new List<ExpressionWithSortOrder>() {
                new ExpressionWithSortOrder()
                {
                    Expression = new IntegerLiteral(){ Value = "1"},
                },
            }
        };
        query.OffsetClause = new OffsetClause()
        {
            OffsetExpression = new IntegerLiteral() { Value = "0" },
            FetchExpression = new IntegerLiteral() { Value = "1" }
        };

        // Uses 0 as the report id for variable translation, the same value a preview gets, since
        // this check is tied to no saved report.
        expContext.WithTranslatorPlugin(new ExpressionVariableTranslator(0));
        // Runs outside the try block, so exceptions thrown during translation reach the caller.
        // Only build and execution errors become a returned message.
        SqlAbstractSyntaxTree.Translator.Translate(query, expContext);

        string? error = null;

        try
        {
            var command = expContext.RelationalCommandBuilder.Build();
            // Maps each parameter's invariant name to the same ParameterValueProvider object,
            // which is the value handed to CreateParameterObject.
            var paramObject = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => ((IRelationalParameter)e).InvariantName, e => (object)expContext.ParameterValueProvider));
            using var dataReader = await command.ExecuteReaderAsync(paramObject);
            // Reading one row is enough to make the database check the command.
            await dataReader.ReadAsync();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to check template email command");
            error = Localizer.GetString(LoggingEvents.CheckExpressionFailed, ex.Message);
        }
        finally
        {
            query.OffsetClause = oldPagination;
            query.OrderByClause = oldOrderBy;
        }
        return error;
    }

    /// <summary>
    /// Serializes the expression trees into the AstQuery, AstFilter, AstSubject and AstBody blobs.
    /// A part whose tree is null keeps its current blob.
    /// </summary>
    public async Task CompressEntityAsync(TemplateEmailEntity entity)
    {
        if (entity.ExpressionQueryObject is SqlFragment oc)
        {
            // ReferenceFields is taken from the full query before compression.
            // ReverseUpdateEntityAsync later uses it to load only the sheets involved.
            entity.ReferenceFields = SqlAbstractSyntaxTree.ExtractReferenceFields(oc);
        }

        _stopwatch.Start();
        var timestart = _stopwatch.ElapsedMilliseconds;

        if (entity.ExpressionQueryObject is SqlStatement query)
        {
            // The statement is wrapped in a StatementList, which DecompressEntityAsync unwraps
            // with FirstOrDefault.
            var sl = new StatementList();
            sl.Statements.Add(query);
            entity.AstQuery = SqlAbstractSyntaxTree.CompressToXmlBinary(sl);
            var timecost = _stopwatch.ElapsedMilliseconds - timestart;
            Logger.LogInformation($"Compress query object finished, timecost=[{timecost}ms]");
        }
        if (entity.ExpressionWhereObject != null || entity.ExpressionHavingObject != null)
        {
            // Where and Having are packed together and cast to BooleanExpression, so either one
            // may be null while the other is set.
            SqlExpressions obj = new SqlExpressions { Where = (BooleanExpression)entity.ExpressionWhereObject, Having = (BooleanExpression)entity.ExpressionHavingObject };
            entity.AstFilter = SqlAbstractSyntaxTree.CompressToXmlBinary(obj);
            var timecost = _stopwatch.ElapsedMilliseconds - timestart;
            Logger.LogInformation($"Compress filter object finished, timecost=[{timecost}ms]");
        }
        if (entity.ObjectSubject != null)
        {
            SqlExpressions obj = new SqlExpressions { Fragment = (SqlFragment)entity.ObjectSubject };
            entity.AstSubject = SqlAbstractSyntaxTree.CompressToXmlBinary(obj);
            var timecost = _stopwatch.ElapsedMilliseconds - timestart;
            Logger.LogInformation($"Compress subject object finished, timecost=[{timecost}ms]");
        }
        if (entity.ObjectBody != null)
        {
            SqlExpressions obj = new SqlExpressions { Fragment = (SqlFragment)entity.ObjectBody };
            entity.AstBody = SqlAbstractSyntaxTree.CompressToXmlBinary(obj);
            var timecost = _stopwatch.ElapsedMilliseconds - timestart;
            Logger.LogInformation($"Compress body object finished, timecost=[{timecost}ms]");
        }

        _stopwatch.Stop();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Runs the template query with a fresh context and returns its rows as a DataTable. An
    /// execution error is logged, and whatever the table holds at that point is returned.
    /// </summary>
    public async Task<DataTable> GetEmailEntityAstOutputAsync(TemplateEmailEntity entity, EmailPagingRequest request, UserContext profile, JObject param)
    {
        var select = entity.ExpressionQueryObject as SelectStatement;
        Check.NotNull(select, nameof(select));
        var query = select.QueryExpression as QuerySpecification;
        Check.NotNull(query, nameof(query));

        #region build context for executing
        Expression<Func<DataSheetEntity, DataSheetEntity>> dex = e => new DataSheetEntity
        {
            Id = e.Id,
            Owner = e.Owner,
            Type = e.Type,
            TableName = e.TableName,
            Name = e.Name
        };

        // Unlike in ParseEntityAsync, this projection also loads FieldLength and Scale for the
        // fields.
        Expression<Func<DataFieldEntity, DataFieldEntity>> def = e => new DataFieldEntity
        {
            Id = e.Id,
            Owner = e.Owner,
            BaseType = e.BaseType,
            Column = e.Column,
            Name = e.Name,
            FieldLength = e.FieldLength,
            Scale = e.Scale,
            NormalizedId = e.NormalizedId
        };
        var entities = await GetTemplateSheetAndFields(e => e.Owner == entity.Owner, dex, def);

        var expContext = SqlAbstractSyntaxTree.CreateContext().WithModel(entities);

        // A ReportId of 0 or less means preview. The first table reference is flagged This and a
        // different option set is used; only in preview is the caller's param passed to
        // PrepareCommandDependencies.
        bool isPreview = request.ReportId <= 0;
        if (isPreview)
        {
            (query.FromClause.TableReferences.FirstOrDefault() as TableReferenceExpression).This = true;
            expContext.WithOption(new ExpressionContextOption(false, true, true));
        }
        else
        {
            expContext.WithOption(new ExpressionContextOption(true, false, false));
        }
        #endregion
        // The report id is passed to the variable translator before translation, so variables
        // resolve against this report.
        expContext.WithTranslatorPlugin(new ExpressionVariableTranslator(request.ReportId));
        SqlAbstractSyntaxTree.Translator.Translate(query, expContext);
        var dt = new DataTable();

        try
        {

            var command = expContext.RelationalCommandBuilder.Build();
            var paramObject = DbContextProvider.CreateParameterObject(command.Parameters.ToDictionary(e => ((IRelationalParameter)e).InvariantName, e => (object)expContext.ParameterValueProvider));

            // Runs after the command is built and before it executes. CleanupCommandDependencies
            // in finally runs whether this step succeeds or fails.
            await expContext.PrepareCommandDependencies(request.ReportId, isPreview ? param : null);

            using var dataReader = await command.ExecuteReaderAsync(paramObject);

            // Loads the reader into the table. If an exception occurs partway, the rows already
            // loaded remain in the result.
            dt.Load(dataReader.DbDataReader);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to execute template email command");
        }
        finally
        {
            await expContext.CleanupCommandDependencies();
        }

        return dt;
    }

    /// <summary>
    /// Resolves the template's recipients. Outside a workflow task they are the user ids in
    /// Address. In a workflow task they are the users chosen by the WorkflowUserType values in
    /// Address.
    /// </summary>
    public async Task<List<UserEntity>> GetEmailEntityWorkFlowAddressAsync(TemplateEmailEntity entity, EmailPagingRequest request, UserContext profile)
    {
        // init address
        var address = entity.Address.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();

        // 非工作流
        if (string.IsNullOrEmpty(request.TaskId) || (entity.ApplyTime & (int)UserCtrlType.WorkflowUser) == 0)
        {
            return await CurrentContext.Set<UserEntity>().AsNoTracking().Where(e => address.Contains(e.Id)).Select(e => new UserEntity
            {
                Id = e.Id,
                Name = e.Name,
            }).Distinct().ToListAsync();
        }
        
        // One query loads the current task and every task whose PrevId is the current one. The two
        // are then separated in memory.
        var tasks = await CurrentContext.Set<WorkFlowTaskEntity>().AsNoTracking().Where(e => e.Id == request.TaskId || e.PrevId == request.TaskId).ToListAsync();
        var nextTask = tasks.Where(e => e.PrevId == request.TaskId).ToList();
        var currentTask = tasks.FirstOrDefault(e => e.Id == request.TaskId);

        // Both sides are wrapped in commas so that only whole ids match. With list "3,12",
        // ",3,12," contains ",12," but not ",1,", so activity 1 gives an empty result.
        if (!$"{","}{entity.ActivityIdList}{","}".Contains($"{","}{currentTask?.ActivityId}{","}"))
        {
            return new List<UserEntity>();
        }

        var activityIds = tasks.Select(e => e.ActivityId).Distinct().ToList();
        // Activities are loaded for all the fetched tasks, but only the current task's activity is
        // used, to find its workflow through Owner.
        var activity = (await CurrentContext.Set<WorkFlowActivityEntity>().AsNoTracking().Where(e => activityIds.Contains(e.Id)).ToListAsync()).FirstOrDefault(e => e.Id == currentTask?.ActivityId);
        var workflowId = activity?.Owner;

        // The head task is the workflow's task with Type 1. Its creator is a recipient option of
        // its own and is left out of the previous-task choice.
        var taskHead = await CurrentContext.Set<WorkFlowTaskEntity>().AsNoTracking().Where(e => e.WorkFlowId == workflowId && e.Type == 1 /*头序号*/).FirstOrDefaultAsync();

        var prevId = currentTask?.PrevId;
        var taskPrev = await CurrentContext.Set<WorkFlowTaskEntity>().AsNoTracking().Where(e => e.WorkFlowId == workflowId && e.Id == prevId).FirstOrDefaultAsync();

        // Keyed by user id, with TryAdd, so a user reached through several options appears once.
        Dictionary<int, UserEntity> users = new();
        if (address.Contains((int)WorkflowUserType.Prev))
        {
            // The previous task's creator is added only when that task exists and is not the head
            // task.
            if (taskPrev != null && taskHead?.Id != taskPrev.Id)
            {
                var user = await CurrentContext.Set<UserEntity>().Where(e => e.Id == taskPrev.CreateUser).Select(e => new UserEntity
                {
                    Id = e.Id,
                    Name = e.Name,
                }).FirstOrDefaultAsync();
                users.TryAdd(user.Id, user);
            }
        }
        if (address.Contains((int)WorkflowUserType.Next))
        {
            foreach (var t in nextTask) //current & next
            {
                // Each id that is not a number or not positive becomes 0. After sorting, SkipWhile
                // drops all the zeros: "5,x,-2,3" becomes [5,0,0,3], then [0,0,3,5], then [3,5].
                var execUser = t.ExecUser.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(e => (int.TryParse(e, out int r) && r > 0) ? r : 0).OrderBy(e => e).SkipWhile(e => e <= 0).ToList();
                foreach (var user in await CurrentContext.Set<UserEntity>().Where(e => execUser.Contains(e.Id)).Select(e => new UserEntity
                {
                    Id = e.Id,
                    Name = e.Name,
                }).ToListAsync())
                {
                    users.TryAdd(user.Id, user);
                }
            }
        }
        // The head task's creator is added only when a head task was found.
        if (address.Contains((int)WorkflowUserType.Head) && taskHead != null)
        {
            var user = await CurrentContext.Set<UserEntity>().Where(e => e.Id == taskHead.CreateUser).Select(e => new UserEntity
            {
                Id = e.Id,
                Name = e.Name,
            }).FirstOrDefaultAsync();
            users.TryAdd(user.Id, user);
        }

        return users.Values.ToList();
    }

    #endregion API
}
