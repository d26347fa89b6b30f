using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Sellevan.Core.Data
{
    [Serializable]
    public class QueryOptions
    {
        public int Skip { get; set; }

        public int Take { get; set; } = -1;

        public string CustomWhere { get; set; }

        /// <summary>
        /// <para>Creates a SQL WHERE query section</para>
        /// <para>e.g. <code>x = @x AND y IN (@y0,@y1)</code></para>
        /// </summary>
        /// <returns>query component</returns>
        public string WhereClause()
        {
            // Joins CustomWhere after the filters, in brackets so an OR in it stays inside; emptied
            // when there are no filters so the clause doesn't start with AND.
            var prefix = " AND ";
            if (!Filters.Any())
            {
                // With neither filters nor custom text, 1 = 1 keeps a WHERE keyword valid.
                if (string.IsNullOrWhiteSpace(CustomWhere))
                    return "1 = 1";

                prefix = "";
            }

            var sb = new StringBuilder();
            // only divider is "AND" right now
            for (int i = 0; i < Filters.Count; i++)
            {
                var f = Filters[i];
                // Only reference-type arrays such as string[] match object[]; an int[] is bound as
                // one value.
                if (f.Value is object[] array)
                {
                    sb.Append($"{f.BuildPropertyString()} IN (");
                    for (int j = 0; j < array.Length; j++)
                    {
                        // Names like @room0, @room1 must match the keys Parameterize generates.
                        sb.Append($"{f.Parameter}{j}");
                        if (j < array.Length - 1)
                        {
                            sb.Append(",");
                        }
                    }

                    sb.Append(")");
                }
                else
                {
                    sb.Append($"{f.BuildPropertyString()} = {f.Parameter}");
                }

                if (i < Filters.Count - 1)
                {
                    sb.Append(" AND ");
                }
            }
            if (!string.IsNullOrWhiteSpace(CustomWhere))
            {
                sb.Append(prefix == "" ? CustomWhere : prefix + "(" + CustomWhere + ")");
            }
            return sb.ToString();
        }

        /// <summary>
        /// <para>Creates a SQL ORDER BY query section</para>
        /// <para>e.g. <code>x ASC, y DESC</code></para>
        /// </summary>
        /// <returns>query component</returns>
        public string OrderClause()
        {
            // Also true for an empty list; ORDER BY 1 sorts by the first selected column.
            if (Sorts.All(s => s == null))
                return "1 DESC";

            var sb = new StringBuilder();
            for (var i = 0; i < Sorts.Count; i++)
            {
                var s = Sorts[i];
                if (s == null) continue;
                sb.Append($"{s.BuildPropertyString()} {(s.IsAscending ? "ASC" : "DESC")}");
                if (Sorts.Skip(i + 1).Any(n => n != null))
                {
                    sb.Append(", ");
                }
            }

            return sb.ToString();
        }

        public IList<FilterField> Filters { get; set; } = new List<FilterField>();

        public IList<SortField> Sorts { get; set; } = new List<SortField>();

        /// <summary>
        /// Returns a key value pair of filter parameters
        /// </summary>
        /// <returns>dictionary of the label and value of filters</returns>
        public IDictionary<string, object> Parameterize()
        {
            var dictionary = new Dictionary<string, object>();
            foreach (var f in Filters)
            {
                // Indexed keys mirror WhereClause; Dictionary.Add throws if two array filters
                // share a parameter name.
                if (f.Value is object[] array)
                {
                    for (var i = 0; i < array.Length; i++)
                    {
                        dictionary.Add($"{f.Parameter}{i}", array[i]);
                    }
                }
                else if(!dictionary.ContainsKey(f.Parameter))
                {
                    // A repeated scalar parameter keeps the first filter's value.
                    dictionary.Add(f.Parameter, f.Value);
                }
            }

            return dictionary;
        }
    }
}
