/*
 * Checks the SQLite-backed licence store from end to end. Rows are written through one store
 * instance, then read, filtered, sorted, updated and deleted through a second one, so the data has
 * to persist in the temp file rather than in the instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sellevan.Core.Data;
using Sellevan.Core.Data.Sqlite.Mono;
using Sellevan.Licencing.Common;
using Sellevan.LicencingServer.Client;
using Xunit;

namespace AlarmClock.Tests.Sellevan.LicencingServer.Client
{
    public class LicenceClientDbTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own file, so runs stay isolated, and Dispose removes the
        /// file.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public void Dispose()
        {
            File.Delete(_path);
        }

        [Fact]
        public async Task LicencesAreAddedQueriedUpdatedAndDeleted()
        {
            var factory = new SqliteLicenceClientDbFactory(new SqliteInstanceCreator(_path));
            var created = new DateTime(2024, 5, 1, 8, 30, 0);
            using (var db = factory.Create())
            {
                await db.AddAsync(new Licence { Sku = "SKU-1", Domain = "D1", LicenceKey = "K1", CreatedAt = created });
                await db.AddAsync(new Licence { Sku = "SKU-2", Domain = "D1", LicenceKey = "K2" });
                await db.AddAsync(new Licence { Sku = "SKU-3", Domain = "D2" });
            }

            using (var db = factory.Create())
            {
                // Both filters must match, and an array value matches any listed element. SKU-1
                // and SKU-2 are in D1, and SKU-1 and SKU-3 are listed, so only SKU-1 remains.
                var bySku = new QueryOptions
                {
                    Filters = { new FilterField { FieldName = "Domain", Value = "D1" }, new FilterField { FieldName = "Sku", Value = new object[] { "SKU-1", "SKU-3" } } }
                };
                var found = db.Query(bySku).Single();
                // A licence added without a hash reads back with an empty string rather than null.
                Assert.Equal(("SKU-1", "K1", "", created), (found.Sku, found.LicenceKey, found.Hash, found.CreatedAt));

                found.Hash = "h";
                await db.UpdateAsync(found);
                var sorted = db.Query(new QueryOptions { Sorts = { new SortField { FieldName = "Sku", IsAscending = true } }, Skip = 0, Take = 2 });
                Assert.Equal(new[] { "h", "" }, sorted.Select(l => l.Hash));

                await db.DeleteAsync(found);
                // With no query options, the expected order is SKU-3 then SKU-2, which is not the
                // Sku order.
                Assert.Equal(new[] { "SKU-3", "SKU-2" }, db.Query(null).Select(l => l.Sku));
            }
        }
    }
}
