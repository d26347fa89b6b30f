/*
 * Stores licence records in a single SQLite table through the SqliteBase wrapper. Reads return
 * Licence objects, and inserts, updates and deletes take them. Every public data method first runs
 * EnsureTableIsCreated, so callers need no separate setup step and the table appears on first use.
 * Inserts and updates share one parameter builder. It turns null strings into empty text and
 * writes both timestamps as UTC text in a fixed format. Reads parse those texts back and fall back
 * to DateTime.MinValue when parsing fails.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Sellevan.Core.Data;
using Sellevan.Licencing.Common;

namespace Sellevan.LicencingServer.Client
{
    internal class LicenceClientDb : ILicenceClientDb
    {
        /// <summary>
        /// The seconds are a literal 00 and Z is literal text, so stored times are cut to the
        /// minute; for example 14:35:47 UTC on 3 March is saved as 03/03/yyyy 14:35:00Z.
        /// </summary>
        private const string DateFormat = "MM/dd/yyyy HH:mm:00Z";

        private readonly SqliteBase _sqliteClient;

        public LicenceClientDb(SqliteBase sqliteClient)
        {
            _sqliteClient = sqliteClient ?? throw new ArgumentNullException(nameof(sqliteClient));
        }

        public IEnumerable<Licence> Query(QueryOptions queryOptions)
        {
            EnsureTableIsCreated();

            if (queryOptions == null)
                queryOptions = new QueryOptions();

            var where = queryOptions.WhereClause();
            var order = queryOptions.OrderClause();

            var sqlSelectCommand = $@"
SELECT
            Id,
            LicenceKey,
            Sku,
            Domain,
            Hash,
            CreatedAt,
            UpdatedAt
FROM        Licence
WHERE       {where}
ORDER BY    {order}
LIMIT       @TAKE
OFFSET      @SKIP";

            // Parameterize supplies the values the where clause refers to, and @TAKE and @SKIP are
            // added to the same collection, so QueryOptions must not use those names itself.
            var parameters = queryOptions.Parameterize();
            parameters.Add("@TAKE", queryOptions.Take);
            parameters.Add("@SKIP", queryOptions.Skip);

            using (var result = _sqliteClient.ExecuteQuery(sqlSelectCommand, parameters))
            {
                IList<Licence> models = new List<Licence>();

                while (result.Read())
                {
                    // A stored date that does not parse becomes DateTime.MinValue instead of
                    // failing the whole read.
                    if (!DateTime.TryParse(result["CreatedAt"].ToString(), out var createdAt))
                        createdAt = DateTime.MinValue;
                    if (!DateTime.TryParse(result["UpdatedAt"].ToString(), out var updatedAt))
                        updatedAt = DateTime.MinValue;

                    // Rows are copied into a list before the reader is disposed, so the returned
                    // sequence stays usable after the using block ends.
                    models.Add(
                        new Licence
                        {
                            Id = (long) result["id"],
                            Domain = result["Domain"].ToString(),
                            Hash = result["Hash"]?.ToString(),
                            LicenceKey = result["LicenceKey"]?.ToString(),
                            Sku = result["Sku"]?.ToString(),
                            CreatedAt = createdAt,
                            UpdatedAt = updatedAt
                        });
                }

                return models;
            }
        }

        /// <summary>
        /// No Id is inserted, so SQLite assigns the INTEGER PRIMARY KEY; nothing here writes the
        /// new Id back to the Licence object.
        /// </summary>
        public async Task AddAsync(Licence licence)
        {
            EnsureTableIsCreated();

            var sqlInsertCommand = @"
INSERT INTO Licence (LicenceKey, Sku, Domain, Hash, CreatedAt, UpdatedAt)
VALUES (@LicenceKey, @Sku, @Domain, @Hash, @CreatedAt, @UpdatedAt)";

            await _sqliteClient.ExecuteNonQueryAsync(sqlInsertCommand, LicenceParameters(licence));
        }

        /// <summary>
        /// Every column of the row matching licence.Id is overwritten, CreatedAt included, so
        /// callers must pass the complete record rather than only the changed fields.
        /// </summary>
        public async Task UpdateAsync(Licence licence)
        {
            EnsureTableIsCreated();

            var sqlInsertCommand = @"
UPDATE Licence 
SET 
LicenceKey = @LicenceKey, 
Sku = @Sku,
Domain = @Domain,
Hash = @Hash,
CreatedAt = @CreatedAt,
UpdatedAt = @UpdatedAt
WHERE
Id = @Id";

            var parameters = LicenceParameters(licence);
            parameters.Add("@Id", licence.Id);

            await _sqliteClient.ExecuteNonQueryAsync(sqlInsertCommand, parameters);
        }

        public async Task DeleteAsync(Licence licence)
        {
            EnsureTableIsCreated();

            var sqlInsertCommand = $@"
DELETE FROM Licence
WHERE Id = {licence.Id}";

            await _sqliteClient.ExecuteNonQueryAsync(sqlInsertCommand);
        }

        /// <summary>
        /// Each data method calls this before its own statement, and "if not exists" makes the
        /// repeated calls harmless.
        /// </summary>
        protected void EnsureTableIsCreated()
        {
            _sqliteClient.ExecuteNonQuery(@"
create table if not exists Licence
(
Id INTEGER PRIMARY KEY,
LicenceKey TEXT,
Sku TEXT,
Domain TEXT,
Hash TEXT,
CreatedAt TEXT,
UpdatedAt TEXT
)
");
        }

        /// <summary>
        /// Null strings are stored as empty text, so a record read back has empty strings where it
        /// had nulls. Both dates are converted to UTC before formatting, which means local times
        /// passed in are shifted.
        /// </summary>
        private static IDictionary<string, object> LicenceParameters(Licence licence)
        {
            return new Dictionary<string, object>
            {
                {"@LicenceKey", licence.LicenceKey ?? string.Empty},
                {"@Sku", licence.Sku ?? string.Empty},
                {"@Domain", licence.Domain ?? string.Empty},
                {"@Hash", licence.Hash ?? string.Empty},
                {"@CreatedAt", licence.CreatedAt.ToUniversalTime().ToString(DateFormat)},
                {"@UpdatedAt", licence.UpdatedAt.ToUniversalTime().ToString(DateFormat)}
            };
        }

        /// <summary>
        /// Disposes the SqliteBase given to the constructor, so this object owns that instance.
        /// </summary>
        public void Dispose()
        {
            _sqliteClient?.Dispose();
        }
    }
}
