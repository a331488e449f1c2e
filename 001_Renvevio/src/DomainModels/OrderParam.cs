/*
 * Turns a comma-separated sort list into OrderParam entries in input order, each holding a name, a
 * direction and, when the name is an integer, that integer as Identifier.
 */
using System.Collections.Generic;

namespace Renvevio.DomainModels
{
    public class OrderParam
    {
        public OrderParam(string expression, bool isAscending, int? identifier)
        {
            Expression = expression;
            Identifier = identifier;
            IsAscending = isAscending;
        }

        public string Expression { get; }

        public int? Identifier { get; }

        public bool IsAscending { get; }

        public static IReadOnlyList<OrderParam> Parse(string input)
        {
            var query = new List<OrderParam>();
            if (!string.IsNullOrEmpty(input))
            {
                foreach (var entry in input.Split(','))
                {
                    var field = entry.Trim();
                    if (!string.IsNullOrWhiteSpace(field))
                    {
                        // A space or '|' separates the name from the direction word, so "Name
                        // desc" and "Name|desc" split the same way.
                        int pos = field.IndexOfAny(new char[] { ' ', '|' });
                        string name = -1 == pos ? field : field.Substring(0, pos);
                        // Ascending needs a separator and no "desc" ending: "Name asc" gives true,
                        // while "Name desc" and a bare "Name" both give false.
                        bool direction = pos >= 0 && !field.EndsWith("desc", System.StringComparison.OrdinalIgnoreCase);
                        int? typeId = int.TryParse(name, out int v) ? (int?)v : null;

                        query.Add(new OrderParam(name, direction, typeId));
                    }
                }
            }
            return query;
        }
    }
}
