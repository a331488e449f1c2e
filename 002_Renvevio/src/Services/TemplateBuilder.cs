/*
 * Builds data sheets for templates by handing each request to a new DataSheetBuilder that shares
 * the injected name generator factory. BuildMaster builds a master sheet from the template and
 * appends it to the template's children, while BuildSheet builds an existing sheet in place.
 */
using System.Collections.Generic;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    public class TemplateBuilder : ITemplateBuilder
    {
        private readonly INameGeneratorFactory _nameGeneratorFactory;

        public TemplateBuilder(INameGeneratorFactory nameGeneratorFactory)
        {
            Check.NotNull(nameGeneratorFactory, nameof(NameGeneratorFactory));
            _nameGeneratorFactory = nameGeneratorFactory;
        }

        public INameGeneratorFactory NameGeneratorFactory => _nameGeneratorFactory;

        public void BuildMaster(TemplateEntity entity)
        {
            DataSheetBuilder builder = new DataSheetBuilder(_nameGeneratorFactory);
            DataSheetEntity child = builder.Build(entity, (int)DataSheetType.Master, null);
            // A null Children yields a new list, and the reference check assigns it back. An
            // existing list is extended in place without being reassigned.
            IList<DataSheetEntity> children = entity.Children ?? new List<DataSheetEntity>();
            children.Add(child);
            if (!ReferenceEquals(children, entity.Children))
            {
                entity.Children = children;
            }
        }

        public void BuildSheet(DataSheetEntity entity)
        {
            DataSheetBuilder builder = new DataSheetBuilder(_nameGeneratorFactory);
            builder.Build(entity);
        }
    }
}
