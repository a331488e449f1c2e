using Microsoft.EntityFrameworkCore.Storage;

namespace Renvevio.Interfaces
{
    /// <summary>
    /// Hands out unique parameter names within a single command.
    /// </summary>
    public interface IParameterNameGenerator
    {
        string GenerateNext();

        /// <summary>
        /// Call this between commands so numbering starts again; without it, names keep growing
        /// across commands.
        /// </summary>
        void Reset();
    }


    /// <summary>
    /// Fills in database parameter values by consulting the registered sources.
    /// </summary>
    public interface IParameterValueProvider
    {
        void AddSource(IParameterValueSource source);
        void AddDbParameter(System.Data.Common.DbCommand command,IRelationalParameter parameter);
        (string,System.Type,object) GetDbParameter(IRelationalParameter parameter);
        /// <summary>
        /// Adds a source over one JSON row (field ids, or "r" plus NormalizedId, as keys); false
        /// when the text is not a JSON object.
        /// </summary>
        bool TryAddRowSource(string row, out IParameterValueSource source);
    }

    public interface IParameterValueSource
    {
        /// <summary>
        /// Used to order sources when more than one of them accepts the same parameter.
        /// </summary>
        int Priority { get; }
        bool Accept(IRelationalParameter parameter);
        /// <summary>
        /// Returns false when this source did not add the parameter, so another source can be
        /// tried.
        /// </summary>
        bool AddDbParameter(System.Data.Common.DbCommand command, IRelationalParameter parameter);
        (string Name, System.Type Type, object Value) GetDbParameter(IRelationalParameter parameter);
    }
}
