/*
 * Tags an item as an alarm, a timer or a delay.
 */
namespace Sellevan.AlarmClock.Engine.Scheduling
{
    public enum DueKind
    {
        Alarm,
        Timer,
        Delay
    }
}
