/*
 * Checks how QueryOptions turns Filters and CustomWhere into a SQL WHERE clause with named
 * parameters, and Sorts into an ORDER BY list.
 */
using System.Collections.Generic;
using Sellevan.Core.Data;
using Xunit;

namespace AlarmClock.Tests.Sellevan.Core.Data
{
    public class QueryOptionsTests
    {
        [Fact]
        public void FiltersBecomeAClauseWithMatchingParameters()
        {
            var options = new QueryOptions
            {
                CustomWhere = "Id > 0",
                Filters =
                {
                    new FilterField { FieldName = "Sku", Value = "A" },
                    new FilterField { FieldName = "data", JsonProperty = "room", Value = new object[] { "x", "y" } },
                    new FilterField { FieldName = "Sku", Value = "B" }
                }
            };

            // Filters join with AND in list order. A JsonProperty filter reads through
            // json_extract, a list value becomes one parameter per item (@room0, @room1), and
            // CustomWhere goes last in brackets. The repeated Sku filter reuses @Sku in the
            // clause.
            Assert.Equal("Sku = @Sku AND json_extract(data, '$.room') IN (@room0,@room1) AND Sku = @Sku AND (Id > 0)", options.WhereClause());
            // For a repeated name, the first value is kept: @Sku stays "A" and "B" is never added.
            Assert.Equal(new Dictionary<string, object> { { "@Sku", "A" }, { "@room0", "x" }, { "@room1", "y" } }, options.Parameterize());
            // With no filters and no custom condition the result is 1 = 1, so text after WHERE is
            // always valid.
            Assert.Equal("1 = 1", new QueryOptions().WhereClause());
            Assert.Equal("Id > 0", new QueryOptions { CustomWhere = "Id > 0" }.WhereClause());
            // Brackets appear only when filters come first, so the custom OR cannot bind across
            // the AND.
            Assert.Equal("Sku = @Sku AND (Id = 1 OR Id = 2)", new QueryOptions { CustomWhere = "Id = 1 OR Id = 2", Filters = { new FilterField { FieldName = "Sku" } } }.WhereClause());
        }

        [Fact]
        public void SortsBecomeAnOrderClause()
        {
            var options = new QueryOptions
            {
                Sorts = { new SortField { FieldName = "Sku", IsAscending = true }, null, new SortField { FieldName = "data", JsonProperty = "at" } }
            };

            // The null sort is skipped, and IsAscending left false gives DESC.
            Assert.Equal("Sku ASC, json_extract(data, '$.at') DESC", options.OrderClause());
            // With only null sorts, the clause falls back to 1 DESC.
            Assert.Equal("1 DESC", new QueryOptions { Sorts = { null } }.OrderClause());
            Assert.Equal("Sku ASC", new QueryOptions { Sorts = { new SortField { FieldName = "Sku", IsAscending = true }, null } }.OrderClause());
        }
    }
}
