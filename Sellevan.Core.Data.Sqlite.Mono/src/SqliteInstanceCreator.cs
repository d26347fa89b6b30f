/*
 * Each CreateInstance call builds a new Sqlite over the stored path, with its own connection and
 * transaction state.
 */
namespace Sellevan.Core.Data.Sqlite.Mono
{
    public class SqliteInstanceCreator : ISqliteInstanceFactory
    {
        private readonly string _path;

        public SqliteInstanceCreator(string path)
        {
            _path = path;
        }

        public SqliteBase CreateInstance()
        {
            return new Sqlite(_path);
        }
    }
}
