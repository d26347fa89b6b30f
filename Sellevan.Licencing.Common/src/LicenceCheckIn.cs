/*
 * Holds a check-in result tagged by request kind, plus a stored licence record with key, SKU,
 * domain, hash and timestamps.
 */
using System;

namespace Sellevan.Licencing.Common {
    public enum CheckInFullRequestType {
        MagicKey,
        ServerRequest,
        Failed,
        /// <summary>
        /// Aliases reuse values 0, 1 and 2, so NullId equals MagicKey, WooServer equals
        /// ServerRequest and DbError equals Failed.
        /// </summary>
        NullId = MagicKey,
        WooServer = ServerRequest,
        DbError = Failed
    }

    public class CheckInFullResult {
        public bool IsSuccess { get; set; }
        public Models.LicenceViewModel LicenceViewModel { get; set; }
        public CheckInFullRequestType CheckType { get; set; }
    }

    public class Licence {
        public long Id { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public string LicenceKey { get; set; }
        public string Sku { get; set; }
        public string Domain { get; set; }
        public string Hash { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
