/*
 * Adds the reserved system fields a data sheet needs, and the sheet type decides which. Master
 * sheets get id, filler, date, modifier, workflow, lock, state and tag columns, detail sheets get
 * id and index, and cross sheets also get row and column indexes. Each field starts from a common
 * base whose names come from a generator, and a per-column method then sets its types, visibility
 * and access. The finished fields go at the front of the sheet's field list, ahead of any fields
 * already there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public class DataFieldBuilder
    {

        private readonly INameGeneratorFactory _nameGeneratorFactory;

        public DataFieldBuilder(INameGeneratorFactory nameGeneratorFactory)
        {
            Check.NotNull(nameGeneratorFactory, nameof(nameGeneratorFactory));
            _nameGeneratorFactory = nameGeneratorFactory;
        }

        /// <summary>
        /// Returns a newly created generator on every access, so BuildReservedField reads it once
        /// and shares it across all columns.
        /// </summary>
        protected IObjectNameGenerator ObjectNameGenerator => _nameGeneratorFactory.CreateObjectNameGenerator();

        /// <summary>
        /// Fills the sheet's existing child list in place. A new list is created and attached to
        /// the sheet only when Children is null.
        /// </summary>
        public void BuildReservedField(DataSheetEntity sheetEntity)
        {
            var reservedFields = sheetEntity.Children ?? new List<DataFieldEntity>();
            BuildReservedField(sheetEntity.Type, reservedFields);
            if (!ReferenceEquals(sheetEntity.Children, reservedFields))
            {
                sheetEntity.Children = reservedFields;
            }
        }

        /// <summary>
        /// Prepends the reserved fields for the given sheet type. A type other than master, detail
        /// or cross maps no columns and leaves the list untouched. Fields already present are not
        /// checked, so a second call adds a second set.
        /// </summary>
        public void BuildReservedField(int type, IList<DataFieldEntity> fields)
        {
            // The order of the Add calls below is the intended order of the fields.
            var columnMapper = new Dictionary<DefinedColumn, Action<DataFieldEntity>>();

            switch (type)
            {
                case (int)DataSheetType.Master:
                    columnMapper.Add(DefinedColumn.Id, BuildField_Id);
                    columnMapper.Add(DefinedColumn.FillUid, BuildField_FillUid);
                    columnMapper.Add(DefinedColumn.FillOid, BuildField_FillOid);
                    columnMapper.Add(DefinedColumn.FiilDate, BuildField_FillDate);
                    columnMapper.Add(DefinedColumn.ModUid, BuildField_ModUid);
                    columnMapper.Add(DefinedColumn.ModDate, BuildField_ModDate);
                    columnMapper.Add(DefinedColumn.Workflow, BuildField_Workflow);
                    columnMapper.Add(DefinedColumn.Lock, BuildField_Lock);
                    columnMapper.Add(DefinedColumn.State, BuildField_State);
                    columnMapper.Add(DefinedColumn.Tag, BuildField_Tag);
                    columnMapper.Add(DefinedColumn.StringTag, BuildField_StringTag);
                    break;

                case (int)DataSheetType.Detail:
                    columnMapper.Add(DefinedColumn.Id, BuildField_Id);
                    columnMapper.Add(DefinedColumn.Index, BuildField_Index);
                    break;

                case (int)DataSheetType.Cross:
                    columnMapper.Add(DefinedColumn.Id, BuildField_Id);
                    columnMapper.Add(DefinedColumn.Index, BuildField_Index);
                    columnMapper.Add(DefinedColumn.RIndex, BuildField_RIndex);
                    columnMapper.Add(DefinedColumn.CIndex, BuildField_CIndex);
                    break;
            }

            IObjectNameGenerator generator = ObjectNameGenerator;
            // Walking the columns backwards and inserting each at index 0 restores the Add order
            // at the head of the list, given that the dictionary enumerates in that order. For a
            // detail sheet the walk yields Index and then Id. Index goes to position 0, then Id
            // goes in front of it, giving Id, Index, then the older fields.
            foreach (var item in columnMapper.Reverse())
            {
                DataFieldEntity sheetField = Build(item.Key, generator);
                item.Value?.Invoke(sheetField);
                if (sheetField != null) {
                    fields.Insert(0, sheetField);
                }
            }
        }

        /// <summary>
        /// Builds the shared base of a reserved field: id and owner of 0, the column's enum value
        /// as NormalizedId, both names from the generator, read access and the default option. The
        /// per-column methods then override what differs.
        /// </summary>
        static private DataFieldEntity Build(DefinedColumn column, IObjectNameGenerator generator)
        {
            var definedColumn = new DataFieldEntity
            {
                Id = 0,
                Owner = 0,
                NormalizedId = (int)column,
                NormalizedName = generator.GenerateNormalizedColumnName(column),
                Name = generator.GenerateNativedName(column),
                DbAccess = (int)DatabAccess.Read,
                DbOption = (int)SheetDbOption.Default
            };

            // Column is copied from the normalized name only for a positive enum value. A column
            // whose value is 0 or less keeps Column unset.
            if (definedColumn.NormalizedId > 0)
            {
                definedColumn.Column = definedColumn.NormalizedName;
            }

            return definedColumn;
        }

        /// <summary>
        /// Id, Index, RIndex and CIndex share one setup: a hidden 32-bit integer numeric field with
        /// the read access set in Build.
        /// </summary>
        private void BuildField_Id(DataFieldEntity entity)
        {
            entity.DbType = (int)System.Data.DbType.Int32;
            entity.BaseType = (int)DataFieldType.Numeric;
            entity.Hide = true;
        }

        private void BuildField_Index(DataFieldEntity entity)
        {
            entity.DbType = (int)System.Data.DbType.Int32;
            entity.BaseType = (int)DataFieldType.Numeric;
            entity.Hide = true;
        }

        private void BuildField_RIndex(DataFieldEntity entity)
        {
            entity.DbType = (int)System.Data.DbType.Int32;
            entity.BaseType = (int)DataFieldType.Numeric;
            entity.Hide = true;
        }
        private void BuildField_CIndex(DataFieldEntity entity)
        {
            entity.DbType = (int)System.Data.DbType.Int32;
            entity.BaseType = (int)DataFieldType.Numeric;
            entity.Hide = true;
        }

        /// <summary>
        /// FillUid and FillDate are the only reserved fields left visible.
        /// </summary>
        private void BuildField_FillUid(DataFieldEntity entity)
        {
            entity.DbType = (int)System.Data.DbType.Int32;
            entity.BaseType = (int)DataFieldType.Numeric;
            entity.Hide = false;
        }

        private void BuildField_FillOid(DataFieldEntity entity)
        {
            entity.DbType = (int)System.Data.DbType.Int32;
            entity.BaseType = (int)DataFieldType.Numeric;
            entity.Hide = true;
        }

        private void BuildField_FillDate(DataFieldEntity entity)
        {
            entity.DbType = (int)System.Data.DbType.DateTime;
            entity.BaseType = (int)DataFieldType.Datetime;
            entity.Hide = false;
        }

        /// <summary>
        /// The modifier, workflow, lock, state and tag fields switch to read-write, while the
        /// fields above keep read access.
        /// </summary>
        private void BuildField_ModUid(DataFieldEntity entity)
        {
            entity.DbType = (int)System.Data.DbType.Int32;
            entity.BaseType = (int)DataFieldType.Numeric;
            entity.DbAccess = (int)DatabAccess.ReadWrite;
            entity.Hide = true;
        }

        private void BuildField_ModDate(DataFieldEntity entity)
        {
            entity.DbType = (int)System.Data.DbType.DateTime;
            entity.BaseType = (int)DataFieldType.Datetime;
            entity.DbAccess = (int)DatabAccess.ReadWrite;
            entity.Hide = true;
        }

        private void BuildField_Workflow(DataFieldEntity entity)
        {
            entity.DbType = (int)System.Data.DbType.Boolean;
            entity.BaseType = (int)DataFieldType.Boolean;
            entity.DbAccess = (int)DatabAccess.ReadWrite;
            entity.Hide = true;
        }

        private void BuildField_Lock(DataFieldEntity entity)
        {
            entity.DbType = (int)System.Data.DbType.Boolean;
            entity.BaseType = (int)DataFieldType.Boolean;
            entity.DbAccess = (int)DatabAccess.ReadWrite;
            entity.Hide = true;
        }

        private void BuildField_State(DataFieldEntity entity)
        {
            entity.DbType = (int)System.Data.DbType.Int32;
            entity.BaseType = (int)DataFieldType.Numeric;
            entity.DbAccess = (int)DatabAccess.ReadWrite;
            entity.Hide = true;
        }

        private void BuildField_Tag(DataFieldEntity entity)
        {
            entity.DbType = (int)System.Data.DbType.Int32;
            entity.BaseType = (int)DataFieldType.Numeric;
            entity.DbAccess = (int)DatabAccess.ReadWrite;
            entity.Hide = true;
        }

        /// <summary>
        /// The one text field, limited to length 256.
        /// </summary>
        private void BuildField_StringTag(DataFieldEntity entity)
        {
            entity.FieldLength = 256;
            entity.DbType = (int)System.Data.DbType.String;
            entity.BaseType = (int)DataFieldType.Text;
            entity.DbAccess = (int)DatabAccess.ReadWrite;
            entity.Hide = true;
        }

    }
}
