/*
 * Four graded outcomes, from Pass through Info and Warn to Fail.
 */
namespace Sellevan.AlarmClock.Engine.Troubleshooting
{
    public enum Verdict
    {
        Pass,
        Info,
        Warn,
        Fail
    }
}
