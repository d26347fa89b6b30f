/*
 * Creates licence stores, and each Create call hands the caller a disposable ILicenceClientDb.
 */
namespace Sellevan.LicencingServer.Client {
    public interface ILicenceClientDbFactory {
        ILicenceClientDb Create();
    }
}
