/*
 * Parses SpecIdMapping text such as "10_20;11_21" into a dictionary keyed by the second number,
 * with the first as the value: {20: 10, 21: 11}.
 */
using System;
using System.Collections.Generic;

namespace Renvevio.DomainModels
{
    public static class TemplateFieldSpecEntityExtensions
    {
        public static IReadOnlyDictionary<int, int> Mapping(this TemplateFieldSpecEntity entity)
        {
            Dictionary<int, int> dict = new Dictionary<int, int>();
            var specIdMapping = entity.SpecIdMapping;
            // Null, empty or whitespace text gives an empty dictionary, never null.
            if (!string.IsNullOrWhiteSpace(specIdMapping))
            {
                // Empty items from doubled or trailing ';' are dropped.
                var mappings = specIdMapping.Split(';', StringSplitOptions.RemoveEmptyEntries);
                foreach (var mapping in mappings)
                {
                    if (!string.IsNullOrEmpty(mapping))
                    {
                        // A pair needs at least two '_'-separated parts; extra parts are ignored,
                        // and a non-integer part skips that item.
                        var pair = mapping.Split('_', StringSplitOptions.RemoveEmptyEntries);
                        if (pair.Length >= 2)
                        {
                            if (int.TryParse(pair[0], out var basicId) && int.TryParse(pair[1], out var childId))
                            {
                                // A repeated child id keeps the basic id from the last pair
                                // instead of throwing.
                                dict[childId] = basicId;
                            }
                        }
                    }
                }
            }

            return dict;
        }
    }
}
