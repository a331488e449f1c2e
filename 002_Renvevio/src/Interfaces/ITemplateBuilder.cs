/*
 * Builds a template's master entity and individual data sheets, and exposes a name generator
 * factory.
 */
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface ITemplateBuilder
    {
        INameGeneratorFactory NameGeneratorFactory { get; }
        void BuildMaster(TemplateEntity entity);
        void BuildSheet(DataSheetEntity entity);
    }
}
