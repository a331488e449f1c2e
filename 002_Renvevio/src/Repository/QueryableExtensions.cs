/*
 * Turns client-supplied sort and filter strings into System.Linq.Dynamic.Core expressions over an
 * IQueryable, translating each client key through an IPropertyMapping dictionary into entity
 * property names. ApplySort gathers every requested field into one ordering string and makes a
 * single OrderBy call. ApplyFilter parses the filter with PredicateParam.Parse, then either ORs a
 * text search across the mapped string properties or ANDs one condition per recognized key. Filter
 * values go in as positional @n parameters rather than being written into the expression text.
 * Both methods read the mapping dictionary before looking at the input string, and both return the
 * query unchanged when that string is blank.
 */
namespace Renvevio.Repository
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Dynamic;
    using System.Linq;
    using System.Linq.Dynamic.Core;

    using Renvevio.DomainModels;
    using Renvevio.Interfaces;

    /// <summary>
    /// IQueryable extensions
    /// </summary>
    public static class QueryableExtensions
    {
        /// <summary>
        /// Sort IQueryable
        /// </summary>
        /// <typeparam name="T">input parameter</typeparam>
        /// <param name="query">input parameter</param>
        /// <param name="sort">input parameter</param>
        /// <param name="propertyMapping">input parameter</param>
        /// <returns>Returns a value</returns>
        public static IQueryable<T> ApplySort<T>(this IQueryable<T> query, string sort, IPropertyMapping propertyMapping)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }

            var mapping = propertyMapping.MappingDictionary;
            if (mapping == null)
            {
                throw new ArgumentNullException("mapping");
            }

            // The mapping has already been read and checked by this point, so a null dictionary
            // throws even when there is nothing to sort.
            if (string.IsNullOrWhiteSpace(sort))
            {
                return query;
            }

            // Empty pieces from doubled or trailing commas are dropped, so "name,,age desc,"
            // yields two fields.
            var sortFields = sort.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // Fields are walked last to first and each ordering is put in front of those already
            // taken, so the first listed field leads; one OrderBy call applies them all, since a
            // later OrderBy would replace the earlier ones instead of following them.
            var ordering = string.Empty;
            foreach (var sortField in Enumerable.Reverse(sortFields))
            {
                var trimmedField = sortField.Trim();
                // The direction is read from the end of the whole trimmed field, so "age desc" and
                // "age|desc" are both descending and anything else is ascending.
                var sortDescending = trimmedField.EndsWith("desc");

                // The key is the text before the first space or '|', so "age desc" and "age|desc"
                // both give "age", and a bare "age" is used whole.
                var indexOfFirstSpace = trimmedField.IndexOfAny(new[] { ' ', '|' });
                var propertyName = indexOfFirstSpace == -1 ? trimmedField : trimmedField.Remove(indexOfFirstSpace);

                // An unknown sort key throws here, whereas ApplyFilter silently skips keys it does
                // not recognize.
                if (!mapping.ContainsKey(propertyName))
                {
                    throw new ArgumentException("Key mapping for " + propertyName + " is not config");
                }

                var propertyMappingValue = mapping[propertyName];
                if (propertyMappingValue == null)
                {
                    throw new ArgumentNullException("property");
                }

                // One client key can map to several entity properties; walking them backwards lets
                // the first mapped property end up in front of the key's others.
                for (int i = propertyMappingValue.Count - 1; i >= 0; i--)
                {
                    var destinationProperty = propertyMappingValue[i];

                    // A reverted property sorts opposite to the requested direction; the flip is its
                    // own and does not carry over to the key's other properties.
                    var descending = sortDescending != destinationProperty.Revert;

                    // Worked example: for "name, age desc" with name mapped to [LastName,
                    // FirstName] and age to [BirthDate] without Revert, age is handled first and
                    // gives "BirthDate descending", then the result becomes "LastName ascending,
                    // FirstName ascending, BirthDate descending".
                    ordering = destinationProperty.Name + (descending ? " descending" : " ascending") + (ordering.Length > 0 ? ", " + ordering : string.Empty);
                }
            }

            // The ordering can still be empty here only if every matched key mapped to an empty
            // property list; in that case the query is left unsorted.
            return ordering.Length > 0 ? query.OrderBy(ordering) : query;
        }

        /// <summary>
        /// Filters the specified query.
        /// </summary>
        /// <typeparam name="T">entity</typeparam>
        /// <param name="query">input query</param>
        /// <param name="filter">filter condition</param>
        /// <param name="propertyMapping">The property Mapping.</param>
        /// <returns>query result</returns>
        public static IQueryable<T> ApplyFilter<T>(this IQueryable<T> query, string filter, IPropertyMapping propertyMapping)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }

            var mapping = propertyMapping.MappingDictionary;
            if (mapping == null)
            {
                throw new ArgumentNullException("mapping");
            }

            if (string.IsNullOrWhiteSpace(filter))
            {
                return query;
            }

            var predicateParams = PredicateParam.Parse(filter);

            List<string> sqlConditions = new List<string>();
            List<object> sqlParams = new List<object>();

            // Reflection on T's public properties confirms that a mapped name exists on the entity
            // and supplies its type, which decides the operator.
            var qproperties = typeof(T).GetProperties();

            // Example of this branch with two string mappings: "Name.Contains(@0) OR
            // Email.Contains(@1)", with the one search value supplied for each index; a mapped
            // property that is not a string on T is skipped and gets no index.
            if (predicateParams.Count == 1 && string.IsNullOrEmpty(predicateParams[0].Expression))
            {
                // if the filter has no expression, it means that we want only need to search for
                // the values in the property mappings
                int i = 0;
                foreach (var p in mapping)
                {
                    var destinationProperty = p.Value[0];

                    var destination = qproperties.FirstOrDefault(e => e.Name == destinationProperty.Name);

                    if (destination != null && destination.PropertyType == typeof(string))
                    {
                        sqlConditions.Add(string.Format("{0}.Contains(@{1})", destinationProperty.Name, i));
                        sqlParams.Add(predicateParams[0].Value);
                        i++;
                    }
                }

                if (sqlConditions.Any())
                {
                    query = query.Where(string.Join(" OR ", sqlConditions), sqlParams.ToArray());
                }
            }
            else if (predicateParams.Count >= 1 && !string.IsNullOrEmpty(predicateParams[0].Expression))
            {
                // Each parsed predicate either adds one condition or is skipped; predicates whose
                // key is not in the mapping, maps to null or names no property of T leave the
                // query unnarrowed.
                for (int i = 0; i < predicateParams.Count; i++)
                {
                    var param = predicateParams[i];
                    var searchProp = param.Expression;

                    if (!mapping.ContainsKey(searchProp))
                    {
                        continue;
                    }

                    var keyProp = mapping[searchProp];
                    if (keyProp == null)
                    {
                        continue;
                    }

                    var destination = qproperties.FirstOrDefault(e => e.Name == keyProp[0].Name);

                    if (destination == null)
                    {
                        continue;
                    }

                    var type = destination.PropertyType;

                    // For a string property, Contain is applied to param before the switch below
                    // reads param.Operation, so any parsed operator on such a property becomes a
                    // substring match.
                    if (type == typeof(string))
                    {
                        param.WithOperation(PredicateOperation.Contain);
                    }

                    // The index is the count of values already added, which keeps each @n aligned
                    // with its position in the parameter array even when earlier predicates were
                    // skipped.
                    var paramIndex = sqlParams.Count;

                    switch (param.Operation)
                    {
                        case PredicateOperation.Equal:
                            sqlConditions.Add(string.Format("{0} == @{1}", keyProp[0].Name, paramIndex));
                            break;
                        case PredicateOperation.NotEqual:
                            sqlConditions.Add(string.Format("{0} != @{1}", keyProp[0].Name, paramIndex));
                            break;
                        case PredicateOperation.Greater:
                            sqlConditions.Add(string.Format("{0} > @{1}", keyProp[0].Name, paramIndex));
                            break;
                        case PredicateOperation.GreaterEqual:
                        // After and Before are inclusive bounds, mapped to >= and <=.
                        case PredicateOperation.After:
                            sqlConditions.Add(string.Format("{0} >= @{1}", keyProp[0].Name, paramIndex));
                            break;
                        case PredicateOperation.Less:
                            sqlConditions.Add(string.Format("{0} < @{1}", keyProp[0].Name, paramIndex));
                            break;
                        case PredicateOperation.LessEqual:
                        case PredicateOperation.Before:
                            sqlConditions.Add(string.Format("{0} <= @{1}", keyProp[0].Name, paramIndex));
                            break;
                        case PredicateOperation.Like:
                        case PredicateOperation.Contain:
                            // Numeric properties cannot use Contains, so Like or Contain on them
                            // falls back to exact equality; other non-string types fall through to
                            // Contains.
                            if (type == typeof(double) || type == typeof(decimal) || type == typeof(short) || type == typeof(int) || type == typeof(long))
                            {
                                sqlConditions.Add(string.Format("{0} == @{1}", keyProp[0].Name, paramIndex));
                            }
                            else
                            {
                                sqlConditions.Add(string.Format("{0}.Contains(@{1})", keyProp[0].Name, paramIndex));
                            }

                            break;
                    }

                    sqlParams.Add(param.Value);
                }

                if (sqlConditions.Any())
                {
                    // All kept conditions must hold together, for example "Age >= @0 AND
                    // Name.Contains(@1)".
                    query = query.Where(string.Join(" AND ", sqlConditions), sqlParams.ToArray());
                }
            }

            return query;
        }
    }
}
