using System.Globalization;

namespace Pyng.Library
{
    /// <summary>Why a call failed.</summary>
    public enum PyngFailure
    {
        None,
        /// <summary>No API token could be read, so no login was tried.</summary>
        NoToken,
        /// <summary>The processor refused the token.</summary>
        Authentication,
        /// <summary>The processor refused the session even after one fresh login.</summary>
        SessionRejected,
        Network,
        Timeout,
        /// <summary>A non-success HTTP status, or a request the client would not send.</summary>
        Http,
        /// <summary>The processor answered but reported an error.</summary>
        Api,
        /// <summary>The answer could not be read.</summary>
        Parse,
        NotFound,
        /// <summary>The processor answered a write with a status other than success.</summary>
        Rejected,
        Disposed,
    }

    /// <summary>The outcome of one call: the data on success, otherwise why not, and what the processor said either way.</summary>
    public sealed class PyngResult<T>
    {
        public bool Ok { get; set; }
        public T Data { get; set; }
        public PyngFailure Failure { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>The HTTP status, or null when no HTTP answer came.</summary>
        public int? HttpStatus { get; set; }

        /// <summary>The processor's errorSource, where it gave one.</summary>
        public int? ErrorSource { get; set; }

        public string ErrorSourceDescription { get { return PyngErrorSources.Describe(ErrorSource); } }

        public string ApiVersion { get; set; }
        public string RawBody { get; set; }
        public string Route { get; set; }
        public long DurationMs { get; set; }

        /// <summary>True when the session was refused and the client logged in again.</summary>
        public bool Relogged { get; set; }

        /// <summary>The same outcome carrying another type of data.</summary>
        public PyngResult<TOther> As<TOther>(bool ok, TOther data)
        {
            return new PyngResult<TOther>
            {
                Ok = ok,
                Data = data,
                Failure = Failure,
                ErrorMessage = ErrorMessage,
                HttpStatus = HttpStatus,
                ErrorSource = ErrorSource,
                ApiVersion = ApiVersion,
                RawBody = RawBody,
                Route = Route,
                DurationMs = DurationMs,
                Relogged = Relogged,
            };
        }
    }

    /// <summary>The processor's errorSource codes.</summary>
    public static class PyngErrorSources
    {
        /// <summary>The session key is unknown or has expired.</summary>
        public const int SessionRefused = 5001;

        public static bool IsSessionOrAuthentication(int? source)
        {
            return source == SessionRefused;
        }

        /// <summary>The code with what it means where known, or null for no code.</summary>
        public static string Describe(int? source)
        {
            if (source == null) return null;
            string code = source.Value.ToString(CultureInfo.InvariantCulture);
            return source == SessionRefused ? code + " (session refused)" : code;
        }
    }
}
