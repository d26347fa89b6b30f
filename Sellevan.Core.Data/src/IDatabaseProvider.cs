/*
 * Hands out connections; RunMigration returns the provider, so calls can chain.
 */
using System.Data;

namespace Sellevan.Core.Data
{
    public interface IDatabaseProvider
    {
        IDbConnection ObtainConnection();
        IDatabaseProvider RunMigration();
    }
}
