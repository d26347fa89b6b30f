namespace Sellevan.Chome.AlarmClock.Licensing
{
    /// <summary>
    /// Three-state outcome of the startup licence check.
    /// </summary>
    public enum LicenceState
    {
        /// <summary>Verified licensed.</summary>
        Licensed,

        /// <summary>Rejected — this instance is not licensed.</summary>
        Rejected,

        /// <summary>Could not verify.</summary>
        Unverified
    }
}
