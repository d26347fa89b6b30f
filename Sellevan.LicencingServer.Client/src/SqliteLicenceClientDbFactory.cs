/*
 * Each Create call builds a LicenceClientDb over a new SQLite instance from the injected factory,
 * and the returned object disposes that instance when it is disposed.
 */
using Sellevan.Core.Data;

namespace Sellevan.LicencingServer.Client
{
    public class SqliteLicenceClientDbFactory : ILicenceClientDbFactory
    {
        private readonly ISqliteInstanceFactory _factory;

        public SqliteLicenceClientDbFactory(ISqliteInstanceFactory factory)
        {
            _factory = factory ?? throw new System.ArgumentNullException(nameof(factory));
        }

        public ILicenceClientDb Create()
        {
            return new LicenceClientDb(_factory.CreateInstance());
        }
    }
}
