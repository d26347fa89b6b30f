using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace Sellevan.Core.Data
{
    /// <summary>
    /// Base of a SQLite database at one file path; a provider (e.g. Mono.Data.Sqlite) implements
    /// the access and transactions.
    /// </summary>
    public abstract class SqliteBase : IDisposable
    {
        /// <summary>
        /// The provider opens the file at dbPath itself.
        /// </summary>
        protected SqliteBase(string dbPath)
        {
        }

        public abstract void BeginTransaction();

        public abstract void CommitTransaction();

        public abstract void RollbackTransaction();

        public abstract DbDataReader ExecuteQuery(string sql, IDictionary<string, object> parameters = null);

        public abstract Task<DbDataReader> ExecuteQueryAsync(string sql, IDictionary<string, object> parameters = null);

        public abstract void ExecuteNonQuery(string sql, IDictionary<string, object> parameters = null);

        public abstract Task ExecuteNonQueryAsync(string sql, IDictionary<string, object> parameters = null);

        public abstract string SelectJson(string property, string name);

        protected abstract void Dispose(bool disposing);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
