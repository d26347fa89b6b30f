/*
 * Data carriers exchanged by the licencing contracts: a driver record, a licence event wrapping a
 * driver, and the licence and version responses with status codes, hash and dates. Only
 * LicenceViewModel computes anything; the rest are plain settable properties.
 */
using System.Collections.Generic;

namespace Sellevan.Licencing.Common.Models {

    public class DriverViewModel {
        public int Id { get; set; }
        public string InstanceId { get; set; }
        public string ProductId { get; set; }
        public string LicenceEndpoint { get; set; }
        public string LicenceKey { get; set; }
        public bool IsActive { get; set; }
        public int LicenceType { get; set; }
        public string RoomName { get; set; }
        public string DriverName { get; set; }
    }

    public class LicencedViewModel {
        public DriverViewModel Driver { get; set; }
        public string EventType { get; set; }
        public string LicenceKey { get; set; }
    }

    public class LicenceViewModel {
        public string Status { get; set; }
        public string StatusCode { get; set; }
        public string LicenceStatus { get; set; }
        public string Message { get; set; }
        public string LicenceExpire { get; set; }
        public string LicenceStart { get; set; }
        public string Hash { get; set; }
        /// <summary>
        /// True only when StatusCode is s215, s205, s101 or s100 and LicenceStatus is not
        /// "expired". For example, s205 with "active" gives true, s205 with "expired" gives false,
        /// and any other code, including null, gives false. A null LicenceStatus passes the expiry
        /// test. Comparisons are ordinal and case-sensitive, so "S205" fails.
        /// </summary>
        public bool IsSuccess => (StatusCode == "s215" && LicenceStatus != "expired") || (StatusCode == "s205" && LicenceStatus != "expired") || (StatusCode == "s101" && LicenceStatus != "expired") || (StatusCode == "s100" && LicenceStatus != "expired");
        public string LicenceKey { get; set; }
    }

    public class VersionViewModel {
        public string Status { get; set; }
        public string StatusCode { get; set; }
        /// <summary>
        /// Unlike LicenceViewModel, Message here is a structured object, and this type has no
        /// IsSuccess.
        /// </summary>
        public VersionMessageViewModel Message { get; set; }
        public string LicenceStatus { get; set; }
        public string LicenceExpire { get; set; }
        public string LicenceStart { get; set; }
        public string Hash { get; set; }

    }

    public class VersionMessageViewModel {
        public string Name { get; set; }
        public string Version { get; set; }
        public string LastUpdated { get; set; }
        public string UpgradeNotice { get; set; }
        public string Author { get; set; }
        public string Tested { get; set; }
        public string Requires { get; set; }
        public string Homepage { get; set; }
        /// <summary>
        /// Untyped entries, so the shape of each section depends on whatever fills the list.
        /// </summary>
        public List<object> Sections { get; set; }
        public BannerViewModel Banners { get; set; }

        public class BannerViewModel {
            public string Low { get; set; }
            public string High { get; set; }
        }
    }
}
