namespace Sellevan.Chome.Health
{
    /// <summary>
    /// Soft-tile health source.
    /// </summary>
    public interface IHealthSource
    {
        /// <summary>
        /// Health is read on demand through this single call, with no change notification.
        /// </summary>
        HealthReport GetHealth();
    }
}
