/*
 * Creates data sheets for a template and gives each one the reserved fields that DataFieldBuilder
 * defines for its type. It can also add those fields to a sheet that already exists.
 */
using System;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public class DataSheetBuilder
    {
        private readonly INameGeneratorFactory _nameGenerator;
        public DataSheetBuilder(INameGeneratorFactory nameGenerator)
        {
            Check.NotNull(nameGenerator, nameof(nameGenerator));
            _nameGenerator = nameGenerator;
        }

        public void Build(DataSheetEntity entity)
        {
            var builder = new DataFieldBuilder(_nameGenerator);
            builder.BuildReservedField(entity);
        }

        /// <summary>
        /// Builds a new sheet owned by the template, with the template's creator and creation date.
        /// Reserved fields are added before action runs, so the callback can see and change them. A
        /// null action is skipped.
        /// </summary>
        public DataSheetEntity Build(TemplateEntity entity, int type, Action<DataSheetEntity> action)
        {
            var sheetEntity = new DataSheetEntity
            {
                Id = 0,
                Owner = entity.Id,
                Name = SuffixName(entity.Name, type),
                Type = type,
                SheetName = "Sheet1",
                Hide = false,
                Created = true,
                Seq = 1,
                State = true,
                ExtType = (int)SheetExtType.Normal,
                CreateUser = entity.CreateUser,
                CreateDate = entity.CreateDate,
            };

            var builder = new DataFieldBuilder(_nameGenerator);
            builder.BuildReservedField(sheetEntity);

            if (action != null)
            {
                action(sheetEntity);
            }

            return sheetEntity;
        }

        /// <summary>
        /// Appends an underscore and a suffix for the type, so "Order" as a detail sheet becomes
        /// "Order_明细表". Any other type keeps the name unchanged.
        /// </summary>
        private string SuffixName(string name, int type)
        {
            string suffixName = name;

            switch (type)
            {
                case (int)DataSheetType.Master:
                    suffixName = $"{name}_主表";
                    break;

                case (int)DataSheetType.Detail:
                    suffixName = $"{name}_明细表";
                    break;

                case (int)DataSheetType.Cross:
                    suffixName = $"{name}_交叉表";
                    break;

                default:
                    break;
            }

            return suffixName;
        }
    }
}
