/*
 * Builds a console log for one driver instance at Information level and writes an opening
 * Information entry with its SKU, version and instance id before returning it.
 */
using Sellevan.Chome.AlarmClock.Licensing;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Chome.AlarmClock.Startup
{
    /// <summary>The driver's log: the processor console, through CrestronConsoleLog.</summary>
    public static class DriverLog
    {
        public static ILog ForInstance(string sku, string version, string instanceId)
        {
            ILog log = new CrestronConsoleLog { LogLevel = LogEventLevel.Information };
            log.Event(LogEventLevel.Information, "{Sku} {Version}, instance {InstanceId}", sku, version, instanceId);
            return log;
        }
    }
}
