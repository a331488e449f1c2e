using System;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Update;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Column modification that always uses parameters, with names produced lazily by the supplied
    /// generator.
    /// </summary>
    public class DbColumnModification : ColumnModification
    {
        private string _parameterName;
        private string _originalParameterName;
        private readonly Func<string> _generateParameterName;
        private readonly bool _useParameters;

        public DbColumnModification(
            [NotNull] string columnName,
            [CanBeNull] object originalValue,
            [CanBeNull] object value,
            [CanBeNull] IProperty property,
            [NotNull] Func<string> generateParameterName,
            bool isRead,
            bool isWrite,
            bool isKey,
            bool isCondition) : base(columnName, originalValue, value, property, isRead, isWrite, isKey, isCondition, false)
        {
            _generateParameterName = generateParameterName;
            // Always true here, so parameter use depends only on the write, condition and
            // concurrency-token flags.
            _useParameters = true;
        }
        /// <summary>
        ///     Indicates whether a parameter is necessary for the <see cref="P:Microsoft.EntityFrameworkCore.Update.ColumnModification.OriginalValue" />.
        /// </summary>
        public override bool UseOriginalValueParameter
            => _useParameters && IsCondition && IsConcurrencyToken;

        /// <summary>
        ///     Indicates whether a parameter is necessary for the <see cref="P:Renvevio.DomainModels.DbColumnModification.Value" />.
        /// </summary>
        public override bool UseCurrentValueParameter => _useParameters && (IsWrite || (IsCondition && !IsConcurrencyToken));

        /// <summary>
        ///     The parameter name to use for the  <see cref="P:Renvevio.DomainModels.DbColumnModification.Value" />.
        /// </summary>
        public override string ParameterName
            => _parameterName ?? (_parameterName = _generateParameterName());

        /// <summary>
        ///     The parameter name to use for the <see cref="P:Microsoft.EntityFrameworkCore.Update.ColumnModification.OriginalValue" />.
        /// </summary>
        public override string OriginalParameterName
            => _originalParameterName ?? (_originalParameterName = _generateParameterName());
    }
}
