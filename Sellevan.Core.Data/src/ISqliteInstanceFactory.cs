/*
 * Single factory method that produces a SqliteBase instance.
 */
namespace Sellevan.Core.Data
{
    public interface ISqliteInstanceFactory
    {
        SqliteBase CreateInstance();
    }
}
