namespace Sellevan.AlarmClock.Engine.Model
{
    /// <summary>
    /// Only Running keeps an end time when the state is tidied.
    /// </summary>
    public enum TimerState
    {
        Idle,
        Running,
        Cancelled,
        Expired
    }

    /// <summary>
    /// Kinds of history entry the clock records.
    /// </summary>
    public enum HistoryKind
    {
        Alarm,
        Timer,
        Delay,
        Missed,
        Skipped,
        Test
    }
}
