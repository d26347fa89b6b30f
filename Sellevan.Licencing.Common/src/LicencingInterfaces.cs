/*
 * Declares three contracts over the shared view models. A client and a service add, remove and
 * look up drivers and report licence events. A server client exposes the current licence state and
 * runs key, version and hash checks.
 */
using Sellevan.Licencing.Common.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sellevan.Licencing.Common {
    public interface ILicencingClient {
        Task<DriverViewModel> AddAsync(DriverViewModel model);

        Task DeleteAsync(string driverId);

        Task<string> GetExistingLicenceAsync(string productId);

        Task Licenced(LicencedViewModel model);
    }

    public interface ILicencingServerClient {
        string Sku { get; }
        string Domain { get; }
        string ActiveLicenceKey { get; }
        Licence LicenceEntity { get; }
        int FailedDays { get; }
        int RemainingDays { get; }
        bool Iset { get; }
        /// <summary>
        /// Only these two members are settable, so callers can overwrite the start and expiry
        /// strings but not the key, SKU, entity or day counts.
        /// </summary>
        string LicenceExpire { get; set; }
        string LicenceStart { get; set; }

        /// <summary>
        /// Synchronous, unlike the other network-facing members, and returns the licence response
        /// directly rather than a task.
        /// </summary>
        LicenceViewModel UpdateLicenceKey(string newKey);

        Task<VersionViewModel> GetVersionInfoAsync(string productSku);

        Task<LicenceViewModel> CheckLicence();

        void CheckNowTest();

        bool CheckHash(string hardwareId, string hash);
    }

    public interface ILicencingService {
        Task<DriverViewModel> AddUpdateAsync(DriverViewModel model);

        Task RemoveAsync(string id);

        Task<IEnumerable<DriverViewModel>> GetAllAsync();

        Task Licenced(LicencedViewModel model);

        Task<string> GetExistingLicenceAsync(string id);
    }
}
