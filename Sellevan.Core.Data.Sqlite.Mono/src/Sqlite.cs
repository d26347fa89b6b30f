using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Mono.Data.Sqlite;

namespace Sellevan.Core.Data.Sqlite.Mono
{
    public class Sqlite : SqliteBase
    {
        private const string SQLITE_ACTIVATE_EXTENSIONS_KEY = "<SEE_ACTIVATION_KEY>";
        private readonly SqliteConnection _connection;
        private bool _disposed;
        private const string ENTROPY_VALUE = "1234";
        private SqliteTransaction _transaction;

        public Sqlite(string dbPath)
            : base(dbPath)
        {
            // The existence check runs before any connection is opened, because opening one
            // creates the file. Only a file that was absent here goes through the rekey step.
            var isExists = File.Exists(dbPath);

            _connection = new SqliteConnection(
                $"Data Source={dbPath};Version=3;");

            if (!isExists)
            {
                SetPassword(dbPath);
            }
        }

        /// <summary>
        /// Opens the connection on first use, or whenever its state is not Open, and applies the
        /// key right away. Every query and transaction method reaches the connection through this
        /// property.
        /// </summary>
        private SqliteConnection Connection
        {
            get
            {
                if (_connection.State != ConnectionState.Open)
                {
                    _connection.Open();

                    OpenEncryptedConnection(_connection);
                }

                return _connection;
            }
        }


        protected void SetPassword(string dbPath)
        {
            using (var connection = new SqliteConnection($"Data Source={dbPath};Version=3;journal mode=PERSIST;"))
            {
                connection.Open();

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA activate_extensions='" + SQLITE_ACTIVATE_EXTENSIONS_KEY + "';";
                    command.ExecuteNonQuery();
                }

                using (var textrekeyCmd = connection.CreateCommand())
                {
                    textrekeyCmd.CommandText = "PRAGMA textrekey='aes128:" + GenerateDbPassword("<DB_PASSWORD>") + "';";
                    textrekeyCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs on every fresh open of the shared connection. It derives its key from the same
        /// input as SetPassword, so the two GenerateDbPassword arguments must stay identical or the
        /// key will not match the one set at creation.
        /// </summary>
        protected void OpenEncryptedConnection(SqliteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA activate_extensions='" + SQLITE_ACTIVATE_EXTENSIONS_KEY + "';";
                command.ExecuteNonQuery();
            }

            using (var textkeyCmd = connection.CreateCommand())
            {
                textkeyCmd.CommandText = "PRAGMA textkey='aes128:" + GenerateDbPassword("<DB_PASSWORD>") + "';";
                textkeyCmd.ExecuteNonQuery();
            }
        }

        #region Transactions

        public override void BeginTransaction()
        {
            if (_transaction != null) throw new Exception("A transaction has already been started.");

            // Going through Connection means beginning a transaction can be what first opens and
            // keys the connection.
            _transaction = Connection.BeginTransaction();
        }

        public override void CommitTransaction()
        {
            if (_transaction == null) throw new Exception("Transaction has not been started.");

            // Clearing the field afterwards lets BeginTransaction start a new transaction. If
            // Commit throws, the field stays set.
            _transaction.Commit();
            _transaction.Dispose();
            _transaction = null;
        }

        public override void RollbackTransaction()
        {
            if (_transaction == null) throw new Exception("Transaction has not been started.");

            _transaction.Rollback();
            _transaction.Dispose();
            _transaction = null;
        }

        #endregion

        #region Queries and NonQueries

        /// <summary>
        /// Each dictionary entry becomes one parameter, with its key used unchanged as the name. A
        /// null dictionary runs the SQL text as is.
        /// </summary>
        public override DbDataReader ExecuteQuery(string sql, IDictionary<string, object> parameters = null)
        {
            using (var cmd = Connection.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = sql;

                if (parameters != null)
                {
                    foreach (var param in parameters)
                        cmd.Parameters.AddWithValue(param.Key, param.Value);
                }

                return cmd.ExecuteReader();
            }
        }

        /// <summary>
        /// Builds the command the same way as ExecuteQuery, but returns the task from
        /// ExecuteReaderAsync.
        /// </summary>
        public override Task<DbDataReader> ExecuteQueryAsync(string sql, IDictionary<string, object> parameters = null)
        {
            using (var cmd = Connection.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = sql;

                if (parameters != null)
                {
                    foreach (var param in parameters)
                        cmd.Parameters.AddWithValue(param.Key, param.Value);
                }

                return cmd.ExecuteReaderAsync();
            }
        }

        public override void ExecuteNonQuery(string sql, IDictionary<string, object> parameters = null)
        {
            using (var cmd = Connection.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = sql;

                if (parameters != null)
                {
                    foreach (var param in parameters)
                        cmd.Parameters.AddWithValue(param.Key, param.Value);
                }

                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Builds the command the same way as ExecuteNonQuery, returning the task from
        /// ExecuteNonQueryAsync.
        /// </summary>
        public override Task ExecuteNonQueryAsync(string sql, IDictionary<string, object> parameters = null)
        {
            using (var cmd = Connection.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = sql;

                if (parameters != null)
                {
                    foreach (var param in parameters)
                        cmd.Parameters.AddWithValue(param.Key, param.Value);
                }

                return cmd.ExecuteNonQueryAsync();
            }
        }

        #endregion

        #region Json

        /// <summary>
        /// Returns a select-list fragment and runs no SQL. For example, property "data" and name
        /// "price" give json_extract(data, '$.price') AS price, with both values placed into the
        /// text unchanged.
        /// </summary>
        public override string SelectJson(string property, string name)
        {
            return "json_extract(" + property + ", '$." + name + "') AS " + name;
        }

        #endregion

        /// <summary>
        /// The _disposed flag turns repeated calls into no-ops. The transaction and connection are
        /// released only when disposing is true, so the finalizer path touches neither.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                _transaction?.Dispose();
                _connection?.Dispose();
            }
            _disposed = true;
        }


        /// <summary>
        /// Appends the UTF-8 bytes of ENTROPY_VALUE to the password bytes and hashes the result
        /// with SHA-512. The 64-byte digest becomes an 88-character Base64 string. A null or empty
        /// password is returned unchanged, without hashing.
        /// </summary>
        private string GenerateDbPassword(string password)
        {
            var entropyBinary = Encoding.UTF8.GetBytes(ENTROPY_VALUE);

            if (string.IsNullOrEmpty(password)) return password;

            var plainBinary = Encoding.UTF8.GetBytes(password);
            var plainPlusEntropyBinary = new byte[plainBinary.Length + entropyBinary.Length];

            plainBinary.CopyTo(plainPlusEntropyBinary, 0);
            entropyBinary.CopyTo(plainPlusEntropyBinary, plainBinary.Length);

            using (HashAlgorithm hashAlgorithm = new SHA512Managed())
            {
                return Convert.ToBase64String(hashAlgorithm.ComputeHash(plainPlusEntropyBinary));
            }
        }

        /// <summary>
        /// Passes false, so only the disposed flag is set here.
        /// </summary>
        ~Sqlite()
        {
            Dispose(false);
        }
    }
}
