/*
 * Builds Entity Framework Core migration operations that create, change or drop the table behind a
 * data sheet, based on the sheet's field entities. Each public method takes an optional operation
 * list, appends to it and returns it, so calls can share one ordered batch. AlterMultiTable sends
 * each sheet to DeleteTable or AlterTable according to its row state. Column types follow each
 * field's base type. Numeric store types come from the provider's decimal mapping, and key, index
 * and constraint names come from the object name generator. AlterTable and DeleteTable read the
 * stored field rows through the context so they can compare them with the pending field state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using System.Data;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Renvevio.Services
{
    /// <summary>
    /// Holds no per-call state. Everything a method produces goes into the operation list it
    /// returns, so one instance can serve several sheets in turn.
    /// </summary>
    public class PlainSqlOperationBuilder : ISqlOperationBuilder
    {
        private readonly ILogger _logger;
        private readonly IDbContextProvider _provider;
        /// <summary>
        /// Made once in the constructor and reused for every name. The same sheet therefore always
        /// gets the same primary key, index and constraint names across calls.
        /// </summary>
        private readonly IObjectNameGenerator _objectNameGenerator;

        /// <summary>
        /// The name generator is obtained from the factory here, so the factory is used only once
        /// per builder.
        /// </summary>
        public PlainSqlOperationBuilder(ILogger<PlainSqlOperationBuilder> logger, IDbContextProvider provider, INameGeneratorFactory generatorFactory)
        {
            _logger = logger;
            _provider = provider;
            _objectNameGenerator = generatorFactory.CreateObjectNameGenerator();
        }

        /// <summary>
        /// A sheet with null Children still yields a CreateTableOperation with no columns, because
        /// the empty sequence stands in for it.
        /// </summary>
        public List<MigrationOperation> CreateTable(DataSheetEntity sheet, List<MigrationOperation> operations = null)
        {
            return CreateTable(sheet, sheet.Children ?? Enumerable.Empty<DataFieldEntity>(), operations);
        }

        /// <summary>
        /// Appends in a fixed order: the create-table operation, then the primary key, the row-id
        /// index, the fill-oid index, and finally one checked unique constraint per ordinary unique
        /// field. Fields are enumerated several times, so a lazy sequence is evaluated more than
        /// once.
        /// </summary>
        public List<MigrationOperation> CreateTable(DataSheetEntity sheet, IEnumerable<DataFieldEntity> fields, List<MigrationOperation> operations = null)
        {
            operations = operations ?? new List<MigrationOperation>();

            // Columns are collected first and attached to a single CreateTableOperation, because a
            // create-table operation carries its columns instead of taking separate add-column
            // steps.
            List<AddColumnOperation> columns = new List<AddColumnOperation>();
            List<String> rejectColumns = new List<string>();
            // Holds the key columns in field order, so the composite key follows the order the
            // fields are enumerated.
            List<String> primaryKeys = new List<String>();
        // 创建数值类型列映射
        var decimaltMapping = _provider.RelationalTypeMappingSource.FindMapping(typeof(Decimal));

            // The decimal mapping is looked up once before the loop and cloned per numeric field
            // with that field's precision and scale.
            foreach (var field in fields)
            {
                // Becomes true only in the Text, Numeric and Datetime branches, and the key check
                // after the switch depends on it.
                bool createColumn = false;

                switch (field.BaseType)
                {
                    case (int)DataFieldType.Text:
                        {
                            // A length of 4000 or less is kept as the column's max length. A
                            // larger or null length gives no max length. For example, 200 becomes
                            // MaxLength 200 and 5000 becomes null.
                            int? tml = GetTextModelLength(field.FieldLength);

                            // 文本列默认为Unicode
                            columns.Add(new AddColumnOperation
                            {
                                Name = field.Column,
                                Table = sheet.TableName,
                                ClrType = typeof(String),
                                MaxLength = tml,
                                IsUnicode = true,
                                IsNullable = !field.PrimaryKey
                            });
                            createColumn = true;
                        }
                        break;
                    // 数值类型需要设置精度和刻度信息
                    case (int)DataFieldType.Numeric:
                        {
                            int scale = Math.Max(0, field.Scale ?? 0); // 在有的数据库中小数位数不允许小于0 (PostgreSql=[0,31]; MSSLQ=[0,38])
                            // FieldLength is passed as the precision. For example, FieldLength 10
                            // with Scale -2 clones the mapping with precision 10 and scale 0, and
                            // the resulting StoreType string is set as the explicit column type.
                            var mapping = decimaltMapping.Clone(field.FieldLength, scale);
                            columns.Add(new AddColumnOperation
                            {
                                Name = field.Column,
                                Table = sheet.TableName,
                                ClrType = typeof(Decimal),
                                ColumnType = mapping.StoreType,
                                IsNullable = !field.PrimaryKey
                            });
                            createColumn = true;
                        }
                        break;
                    case (int)DataFieldType.Datetime:
                        columns.Add(new AddColumnOperation
                        {
                            Name = field.Column,
                            Table = sheet.TableName,
                            ClrType = typeof(DateTime),
                            IsNullable = !field.PrimaryKey
                        });
                        createColumn = true;
                        break;
                    // Icon and Image columns are both stored as Unicode strings of at most 4000
                    // characters.
                    case (int)DataFieldType.Icon:
                        columns.Add(new AddColumnOperation
                        {
                            Name = field.Column,
                            Table = sheet.TableName,
                            ClrType = typeof(String),
                            MaxLength = 4000,
                            IsUnicode = true,
                            IsNullable = !field.PrimaryKey,
                        });
                        break;
                    case (int)DataFieldType.Image:
                        columns.Add(new AddColumnOperation
                        {
                            Name = field.Column,
                            Table = sheet.TableName,
                            ClrType = typeof(String),
                            MaxLength = 4000,
                            IsUnicode = true,
                            IsNullable = !field.PrimaryKey
                        });
                        break;
                    // A link column holds an Int32. It is non-nullable when it is a key field or
                    // when its NormalizedId marks the defined Id column.
                    case (int)DataFieldType.Link:
                        columns.Add(new AddColumnOperation
                        {
                            Name = field.Column,
                            Table = sheet.TableName,
                            ClrType = typeof(Int32),
                            IsNullable = !field.PrimaryKey && field.NormalizedId != (int)DefinedColumn.Id
                        });
                        break;
                    case (int)DataFieldType.Boolean:
                        columns.Add(new AddColumnOperation
                        {
                            Name = field.Column,
                            Table = sheet.TableName,
                            ClrType = typeof(Boolean),
                            IsNullable = !field.PrimaryKey
                        });
                        break;
                    default:
                        // Both the column name and the field name are recorded, so a rejected
                        // field shows up as two entries in the warning text.
                        rejectColumns.AddRange(new string[] { field.Column, field.Name });
                        break;
                }

                // Only Text, Number and Datetime fields can join the key, because the other types never
                // set createColumn. A Bool flagged as a key gets a non-null column but is left out of
                // the key.
                if (field.PrimaryKey && createColumn)
                    primaryKeys.Add(field.Column);
            }

            // The warning is written only when debug logging is enabled, even though it is logged
            // at warning level.
            if (_logger.IsEnabled(LogLevel.Debug) && rejectColumns.Any())
                _logger.LogWarning("reject fields during create table, " + string.Join(',', rejectColumns));

            CreateTableOperation createTable = new CreateTableOperation()
            {
                Name = sheet.TableName,
            };
            createTable.Columns.AddRange(columns);
            // The create-table operation is added before the key, index and constraint operations,
            // because each of those refers to the table by name.
            operations.Add(createTable);

            // 创建主键
            if (primaryKeys.Any())
            {
                // 由于可能存在重命名操作, 主健名生成统一交由NamingGenerator处理
                operations.Add(new AddPrimaryKeyOperation
                {
                    Table = sheet.TableName,
                    Name = _objectNameGenerator.GeneratePrimaryKeyName(sheet.TableName),
                    Columns = primaryKeys.ToArray()
                });
            }
            
            // Finds the first field whose NormalizedId is the defined Id column. The index uses
            // that field's NormalizedName, and it is unique only for Information sheets.
            var ridIndex = fields.FirstOrDefault(e => e.NormalizedId == (int)DefinedColumn.Id);
            if (ridIndex != null)
            {
                operations.Add(new CreateIndexOperation
                {
                    Table = sheet.TableName,
                    Name = _objectNameGenerator.GenerateRidIndexName(sheet.TableName),
                    IsUnique = sheet.Type == (int)DataSheetType.Information,
                    Columns = new String[] { ridIndex.NormalizedName }
                });
            }

            // Same pattern for the FillOid column, but this index is never unique.
            var oidIndex = fields.FirstOrDefault(e => e.NormalizedId == (int)DefinedColumn.FillOid);
            if ( oidIndex != null)
            {
                operations.Add(new CreateIndexOperation
                {
                    Table = sheet.TableName,
                    Name = _objectNameGenerator.GenerateOidIndexName(sheet.TableName),
                    IsUnique = false,
                    Columns = new String[] { oidIndex.NormalizedName }
                });
            }

            // Only ordinary fields (NormalizedId 0) get unique constraints here. The constraint name comes from the
            // sheet and field ids rather than the table name, so it stays stable when the sheet is
            // renamed.
            foreach(var field in fields.Where( e => e.NormalizedId == 0 && e.Unique==true))
            {
                // Built with the sheet id and the field id, which gives the same name that
                // AlterTable and DeleteTable later use to drop this constraint.
                var op = new AddUniqueConstraintOperation
                {
                    Name = _objectNameGenerator.GenerateAlterKeyName(sheet.Id, field.Id),
                    Columns =new string[] { field.Column},
                    Table = sheet.TableName
                };
                // Wrapping the constraint lets a failure be handled through FailedEvent. The
                // handler clears the captured field's Unique flag so the entity stops claiming a
                // constraint that was not created.
                AddCheckedOperation add = new AddCheckedOperation(op);
                add.FailedEvent += (s,a)=>field.Unique = false;
                operations.Add(add);
            }

            return operations;
        }

        /// <summary>
        /// If the sheet has no children, nothing is appended and the given list is returned as is,
        /// which is null when the caller passed none.
        /// </summary>
        public List<MigrationOperation> AlterTable(DataSheetEntity sheet, List<MigrationOperation> operations = null)
        {
            // The null-conditional comparison is false for both a null Children list and an empty
            // one.
            if(sheet.Children?.Count>0)
            {
                operations = AlterTable(sheet, sheet.Children, operations);
            }

            return operations;
        }

        /// <summary>
        /// Compares the pending fields with the stored rows and groups the operations into drops,
        /// modifications and additions. Key flags collected along the way decide whether to drop
        /// the primary key before the batch and re-create it after the batch.
        /// </summary>
        public List<MigrationOperation> AlterTable(DataSheetEntity sheet, IList<DataFieldEntity> fields, List<MigrationOperation> operations = null)
        {
            // oldFields is a no-tracking projection of the stored fields keyed by Id. It reflects
            // the database before this change. A field missing from it, such as a newly added one,
            // is skipped in the modified branch.
            operations = operations ?? new List<MigrationOperation>();

            // 只获取去与原表相关的属性信息
            Dictionary<int, DataFieldEntity> oldFields = _provider.Context.Set<DataFieldEntity>().Where(e => e.Owner == sheet.Id)
                .Select(e => new DataFieldEntity
                {
                    Id = e.Id,
                    BaseType = e.BaseType,
                    FieldLength = e.FieldLength,
                    Scale = e.Scale,
                    PrimaryKey = e.PrimaryKey,
                    Unique = e.Unique
                })
                .AsNoTracking()
                .ToDictionary(e => e.Id, e=>e);

            // 将删除的字段统一进行处理, 删除涉及数据, 因此不做容错处理
            bool dropPrimary = false;
            // Marks where this call's operations begin in a possibly shared list, so a primary key
            // drop can be inserted ahead of them later.
            int firstOperation = operations.Count;
            // Deletions are added before modifications and additions. Within this method, dropping
            // old columns therefore runs before other column changes; only a key drop goes ahead.
            foreach (var field in fields.Where(f=>f.RowState == (int)DataRowState.Deleted))
            {
                // Deleted columns are dropped without any check against the stored rows. Only the
                // key flag looks up the old field.
                operations.Add(new DropColumnOperation()
                {
                    Name = field.Column,
                    Table = sheet.TableName
                });

                // 如果这个列原先时主健列, 则需先删除主健
                if (oldFields.TryGetValue(field.Id, out var oldfield) && oldfield.PrimaryKey)
                    dropPrimary |= true;
            }
            // addPrimary means a modified field became a key, changePrimary means a key field was
            // changed and stayed a key, and dropPrimary means a key field was removed or demoted.
            bool addPrimary = false;
            bool changePrimary = false;
            var decimalMapping = _provider.RelationalTypeMappingSource.FindMapping(typeof(Decimal));
            foreach (var field in fields.Where(f => f.RowState == (int)DataRowState.Modified))
            {
                if (oldFields.TryGetValue(field.Id, out var old) && old != null)
                {
                    // A change to Unique alone does not count as a change. That case only drops or
                    // adds the unique constraint and leaves the column as it is.
                    bool changed = old.BaseType != field.BaseType || old.PrimaryKey != field.PrimaryKey || old.FieldLength != field.FieldLength || old.Scale != field.Scale;
                    // This is the same sheet-id and field-id name that CreateTable gives, so the
                    // constraint can be found again after the table is renamed.
                    String keyName = _objectNameGenerator.GenerateAlterKeyName(sheet.Id, field.Id);
                    // With no structural change, only a flip of Unique produces an operation. If
                    // both the old and new flags agree, nothing is emitted for this field.
                    if (!changed)
                    {
                        if (old.Unique == true && field.Unique != true)
                            operations.Add(new DropUniqueConstraintOperation()
                            {
                                Table = sheet.TableName,
                                Name = keyName
                            });
                        else if (old.Unique != true && field.Unique == true)
                        {
                            var op = new AddUniqueConstraintOperation
                            {
                                Table = sheet.TableName,
                                Name = keyName,
                                Columns = new string[] { field.Column }
                            };
                            AddCheckedOperation add = new AddCheckedOperation(op);
                            add.FailedEvent += (s, a) => field.Unique = false;
                            operations.Add(add);
                        }
                    }
                    else
                    {
                        // On a structural change, an existing unique constraint is always dropped
                        // before the column is altered. It is added again further down only if the
                        // field is still unique, which gives the order: drop, alter, re-add.
                        if (old.Unique == true)
                        {
                            var op = new DropUniqueConstraintOperation()
                            {
                                Table = sheet.TableName,
                                Name = keyName
                            };
                            operations.Add(op);
                        }
                        // These flags accumulate over all modified fields. For example, old key
                        // {A}, with A changed in length and B newly made a key, sets both
                        // changePrimary and addPrimary.
                        addPrimary |= !old.PrimaryKey && field.PrimaryKey;
                        changePrimary |= old.PrimaryKey && field.PrimaryKey;
                        dropPrimary |= old.PrimaryKey && !field.PrimaryKey;

                        // 修改列
                        switch (field.BaseType)
                        {
                            case (int)DataFieldType.Text:
                                {
                                    // Uses the same 4000 threshold as in CreateTable. The altered
                                    // text column sets no IsUnicode.
                                    int? tml = GetTextModelLength(field.FieldLength);
                                    operations.Add(new AlterColumnOperation
                                    {
                                        Name = field.Column,
                                        Table = sheet.TableName,
                                        ClrType = typeof(String),
                                        MaxLength = tml,
                                        IsNullable = !field.PrimaryKey
                                    });
                                }
                                break;
                            case (int)DataFieldType.Numeric:
                                {
                                    // 根据原始数据类型信息,生成新的数据类型
                                    int scale = Math.Max(0, field.Scale ?? 0); // 在有的数据库中小数位数不允许小于0 (PostgreSql=[0,31]; MSSLQ=[0,38])
                                    // Shares the single decimal mapping looked up before the loop,
                                    // so each numeric field differs only in its precision and
                                    // scale.
                                    var mapping = decimalMapping.Clone(field.FieldLength, scale);
                                    operations.Add(new AlterColumnOperation
                                    {
                                        Name = field.Column,
                                        Table = sheet.TableName,
                                        ClrType = typeof(Decimal),
                                        ColumnType = mapping.StoreType,
                                        IsNullable = !field.PrimaryKey
                                    });
                                }
                                break;
                            case (int)DataFieldType.Datetime:
                                operations.Add(new AlterColumnOperation
                                {
                                    Name = field.Column,
                                    Table = sheet.TableName,
                                    ClrType = typeof(DateTime),
                                    IsNullable = !field.PrimaryKey
                                });
                                break;
                            // Altered Icon and Image columns use a max length of 500 and are
                            // always nullable, whatever the key flag says.
                            case (int)DataFieldType.Icon:
                                operations.Add(new AlterColumnOperation
                                {
                                    Name = field.Column,
                                    Table = sheet.TableName,
                                    ClrType = typeof(String),
                                    MaxLength = 500,
                                    IsNullable = true
                                });
                                break;
                            case(int)DataFieldType.Image:
                                operations.Add(new AlterColumnOperation
                                {
                                    Name = field.Column,
                                    Table = sheet.TableName,
                                    ClrType = typeof(String),
                                    MaxLength = 500,
                                    IsNullable = true
                                });
                                break;
                        }

                        // Runs after the alter operation, so the constraint is re-created on the
                        // column in its new form.
                        if (field.Unique == true)
                        {
                            var op2 = new AddUniqueConstraintOperation
                            {
                                Table = sheet.TableName,
                                Name = keyName,
                                Columns = new string[] { field.Column }
                            };
                            AddCheckedOperation add = new AddCheckedOperation(op2);
                            add.FailedEvent += (s, a) => field.Unique = false;
                            operations.Add(add);
                        }
                    }
                }
            }

            // 创建新列
            foreach (var field in fields.Where(f => f.RowState == (int)DataRowState.Added))
            {
                // Added fields only produce columns and constraints. They never set the key flags,
                // so the primary key rebuild below reacts only to deleted and modified fields.
                switch (field.BaseType)
                {
                    case (int)DataFieldType.Text:
                        {
                            int? tml = GetTextModelLength(field.FieldLength);
                            // 文本列默认为Unicode
                            operations.Add(new AddColumnOperation
                            {
                                Name = field.Column,
                                Table = sheet.TableName,
                                ClrType = typeof(String),
                                MaxLength = tml,
                                IsUnicode = true,
                                IsNullable = !field.PrimaryKey
                            });
                        }
                        break;
                    case (int)DataFieldType.Numeric:
                        {
                            int scale = Math.Max(0, field.Scale ?? 0); // 在有的数据库中小数位数不允许小于0 (PostgreSql=[0,31]; MSSLQ=[0,38])
                            var mapping = decimalMapping.Clone(field.FieldLength, scale);
                            operations.Add(new AddColumnOperation
                            {
                                Name = field.Column,
                                Table = sheet.TableName,
                                ClrType = typeof(Decimal),
                                ColumnType = mapping.StoreType,
                                IsNullable = !field.PrimaryKey
                            });
                        }
                        break;
                    case (int)DataFieldType.Datetime:
                        operations.Add(new AddColumnOperation
                        {
                            Name = field.Column,
                            Table = sheet.TableName,
                            ClrType = typeof(DateTime),
                            IsNullable = !field.PrimaryKey
                        });
                        break;
                    case (int)DataFieldType.Icon:
                        operations.Add(new AddColumnOperation
                        {
                            Name = field.Column,
                            Table = sheet.TableName,
                            ClrType = typeof(String),
                            MaxLength = 4000,
                            IsUnicode = true,
                            IsNullable = true
                        });
                        break;
                    case (int)DataFieldType.Image:
                        operations.Add(new AddColumnOperation
                        {
                            Name = field.Column,
                            Table = sheet.TableName,
                            ClrType = typeof(String),
                            MaxLength = 4000,
                            IsUnicode = true,
                            IsNullable = true
                        });
                        break;
                }

                // Each added unique field gets its own checked constraint named from the sheet id
                // and the field id.
                if (field.Unique == true)
                {
                    var op = new AddUniqueConstraintOperation
                    {
                        Table = sheet.TableName,
                        Name = _objectNameGenerator.GenerateAlterKeyName(sheet.Id, field.Id),
                        Columns = new string[] { field.Column }
                    };
                    AddCheckedOperation add = new AddCheckedOperation(op);
                    add.FailedEvent += (s, a) => field.Unique = false;
                    operations.Add(add);
                }
            }

            // 删除主键
            if (changePrimary || dropPrimary || (addPrimary && oldFields.Values.Any(e => e.PrimaryKey == true)))
                operations.Insert(firstOperation, new DropPrimaryKeyOperation
                {
                    Table = sheet.TableName,
                    Name = _objectNameGenerator.GeneratePrimaryKeyName(sheet.TableName)
                });

            // 创建主键
            if (changePrimary || addPrimary || (dropPrimary && fields.Any(e => e.RowState != (int)DataRowState.Deleted && e.PrimaryKey == true)))
            {
                // Any rebuild uses every remaining non-deleted key field in the list, not only the
                // ones that changed. Example: old key {A}, A deleted, B still marked as a key, so
                // dropPrimary applies and the new key is {B}.
                var pk = new AddCheckedOperation(new AddPrimaryKeyOperation
                {
                    Table = sheet.TableName,
                    Name = _objectNameGenerator.GeneratePrimaryKeyName(sheet.TableName),
                    Columns = fields.Where(e => e.RowState != (int)DataRowState.Deleted && e.PrimaryKey == true).Select(e => e.Column).ToArray()
                });
                // If creating the key fails, the PrimaryKey flag of every field in the list is
                // cleared, so the entities show no key at all.
                pk.FailedEvent += (s, a) => {
                    foreach (var field in fields)
                        field.PrimaryKey &= false;
                };
                operations.Add(pk);
            }
            // The key drop, if any, sits at firstOperation, ahead of this call's column drops, and
            // the key add is last, after all column changes.
            return operations;
        }

        /// <summary>
        /// Non-Information sheets lose the whole table. Information sheets keep the table and lose
        /// only their key, their unique constraints and their deleted columns.
        /// </summary>
        public List<MigrationOperation> DeleteTable(DataSheetEntity sheet, List<MigrationOperation> operations = null)
        {
            operations = operations ?? new List<MigrationOperation>();

            if (sheet.Type != (int)DataSheetType.Information)
            {
                operations.Add(new DropTableOperation
                {
                    Name = sheet.TableName
                });
            }
            else
            {
                // The stored rows are read from the database because the pending children may no
                // longer show which fields held the key or uniqueness.
                _logger.LogWarning("Dangerous information table[" + sheet.TableName + "] marked as deleted but only fields will be deleted!");
                // 只删除数据表中存放的字段信息
                // 需从数据库中获得列的原始属性信息
                List<DataFieldEntity> oldFields = _provider.Context.Set<DataFieldEntity>().Where(e => e.Owner == sheet.Id)
                    .Select(e => new DataFieldEntity
                    {
                        Id = e.Id,
                        BaseType = e.BaseType,
                        FieldLength = e.FieldLength,
                        Scale = e.Scale,
                        PrimaryKey = e.PrimaryKey,
                        Unique = e.Unique
                    })
                    .AsNoTracking().ToList();
                // 删除主健
                if (oldFields.Any(e => e.PrimaryKey == true))
                {
                    // One key drop is enough, because the key name comes from the table name
                    // alone.
                    operations.Add(new DropPrimaryKeyOperation
                    {
                        Table = sheet.TableName,
                        Name = _objectNameGenerator.GeneratePrimaryKeyName(sheet.TableName)
                    });
                }
                // 删除唯一性约束
                foreach (var field in oldFields.Where(e => e.Unique == true))
                {
                    operations.Add(new DropUniqueConstraintOperation
                    {
                        Table = sheet.TableName,
                        Name = _objectNameGenerator.GenerateAlterKeyName(sheet.Id, field.Id)
                    });
                }
                // 删除字段
                foreach (var field in (sheet.Children ?? Enumerable.Empty<DataFieldEntity>()).Where(f => f.RowState == (int)DataRowState.Deleted))
                {
                    // Only children marked Deleted are dropped. Other columns of the information
                    // table stay in place.
                    operations.Add(new DropColumnOperation
                    {
                        Table = sheet.TableName,
                        Name = field.Column
                    });
                }
            }
            return operations;
        }

        /// <summary>
        /// Sheets are handled in sequence order into one shared list. Sheets that are neither
        /// Deleted nor Modified add nothing here, and the returned list may hold operations the
        /// caller passed in.
        /// </summary>
        public List<MigrationOperation> AlterMultiTable(IEnumerable<DataSheetEntity> sheets, List<MigrationOperation> operations = null)
        {
            operations = operations ?? new List<MigrationOperation>();

            foreach (var sheet in sheets)
            {
                // The return values are ignored because both methods append to the same list
                // instance. AlterTable returns early only when the sheet has no children.
                switch (sheet.RowState)
                {
                    case (int)DataRowState.Deleted:
                        DeleteTable(sheet, operations);
                        break;
                    case (int)DataRowState.Modified:
                        //修改表 由于有了修改前表格的属性
                        //添加和删除要求先添加全部列后再修改
                        AlterTable(sheet, operations);
                        break;
                    default:
                        break;
                }
            }
            return operations;
        }

        /// <summary>
        /// A null length stays null, because the lifted comparison with null is false and the null
        /// value is returned unchanged.
        /// </summary>
        int? GetTextModelLength(int? length) => length > 4000 ? (int?)null : length;
    }
}
