/*
 * Exercises SqliteInstanceCreator against a new database file. Committed rows must survive closing
 * and reopening, rolled-back rows must not, and transaction calls made out of order must throw.
 * xUnit builds one instance per test, so each test has its own path, and Dispose deletes that file
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Sellevan.Core.Data.Sqlite.Mono;
using Xunit;

namespace AlarmClock.Tests.Sellevan.Core.Data.Sqlite.Mono
{
    public class SqliteTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public void Dispose()
        {
            // File.Delete does not throw when the file was never created.
            File.Delete(_path);
        }

        [Fact]
        public async Task CommittedRowsStayOnFileAndRolledBackRowsGo()
        {
            var creator = new SqliteInstanceCreator(_path);
            using (var db = creator.CreateInstance())
            {
                db.ExecuteNonQuery("CREATE TABLE T (Name TEXT)");
                db.BeginTransaction();
                // The kept row goes through the async insert and the dropped row through the sync
                // one, so both paths take part in a transaction.
                await db.ExecuteNonQueryAsync("INSERT INTO T VALUES (@n)", new Dictionary<string, object> { { "@n", "kept" } });
                db.CommitTransaction();
                db.BeginTransaction();
                db.ExecuteNonQuery("INSERT INTO T VALUES (@n)", new Dictionary<string, object> { { "@n", "dropped" } });
                db.RollbackTransaction();
            }

            // A second instance on the same file sees only the committed data.
            using (var db = creator.CreateInstance())
            using (var reader = await db.ExecuteQueryAsync("SELECT Name FROM T"))
            {
                Assert.True(reader.Read());
                Assert.Equal("kept", reader["Name"]);
                // Exactly one row: the rolled-back insert left nothing behind.
                Assert.False(reader.Read());
            }
        }

        [Fact]
        public void OneTransactionAtATimeAndNoneToEndWithoutABegin()
        {
            using (var db = new SqliteInstanceCreator(_path).CreateInstance())
            {
                // Assert.Throws matches the exact type, so these calls must throw plain Exception.
                // Commit or rollback with no transaction open throws, as does a second Begin; a
                // new Begin is allowed after a commit or a rollback.
                Assert.Throws<Exception>(() => db.CommitTransaction());
                Assert.Throws<Exception>(() => db.RollbackTransaction());
                db.BeginTransaction();
                Assert.Throws<Exception>(() => db.BeginTransaction());
                db.CommitTransaction();
                db.BeginTransaction();
                db.RollbackTransaction();
            }
        }
    }
}
