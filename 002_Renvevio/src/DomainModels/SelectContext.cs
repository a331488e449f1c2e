/*
 * Bundles a SelectExpression with its parameter values and name generator, and collects
 * ExtSqlParameterExpressions in DetachParameters. InjectDetachParameters then adds the ones marked
 * IsDetach to the select's projection, so parameters collected after that call are not projected.
 */
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using System.Collections.Generic;
using System.Linq;

namespace Renvevio.DomainModels
{
    public class SelectContext
    {
        private ICollection<ExtSqlParameterExpression> _lazyParameter = null;

        public SelectContext(SelectExpression selectExpression,
            IReadOnlyDictionary<string, object> parameterValues,
            Interfaces.IParameterNameGenerator parameterNameGenerator)
        {
            SelectExpression = selectExpression;
            ParameterValues = parameterValues;
            ParameterNameGenerator = parameterNameGenerator;
        }

        public SelectExpression SelectExpression { get; }

        public IReadOnlyDictionary<string, object> ParameterValues { get; }

        public Interfaces.IParameterNameGenerator ParameterNameGenerator { get; }

        public ICollection<ExtSqlParameterExpression> DetachParameters
        {
            get
            {
                // The list is created on first read, so DetachParameters never returns null, even
                // after being set to null. Setting it replaces the list and drops anything already
                // collected.
                if (_lazyParameter == null)
                {
                    _lazyParameter = new List<ExtSqlParameterExpression>();
                }
                return _lazyParameter;
            }
            set
            {
                _lazyParameter = value;
            }
        }

        public void InjectDetachParameters()
        {
            // Parameters whose IsDetach is false stay in the list but are never projected;
            // detached ones are added in list order.
            foreach (ExtSqlParameterExpression parameter in
                DetachParameters.Where(e => e.IsDetach))
            {
                SelectExpression.AddToProjection(parameter);
            }
        }
    }
}
