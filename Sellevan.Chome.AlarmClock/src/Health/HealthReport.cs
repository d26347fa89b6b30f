/*
 * Plain data shapes for the health report, with nested licence and dependency sections, plus a
 * helper that formats optional timestamps as UTC ISO-8601 strings.
 */
using System;
using System.Collections.Generic;

namespace Sellevan.Chome.Health
{
    public class HealthReport
    {
        public string Sku { get; set; }
        public string Model { get; set; }
        public string Version { get; set; }
        public string InstanceId { get; set; }
        public string State { get; set; }
        public string StartedUtc { get; set; }
        public long UptimeSeconds { get; set; }
        public LicenceHealth Licence { get; set; }
        public DependencyHealth Dependency { get; set; }
        public List<string> Warnings { get; set; }
        public Dictionary<string, object> Extra { get; set; }

        /// <summary>
        /// Warnings and Extra start as empty collections so callers can add to them without null
        /// checks, while Licence and Dependency stay null until set.
        /// </summary>
        public HealthReport()
        {
            Warnings = new List<string>();
            Extra = new Dictionary<string, object>();
        }
    }

    public class LicenceHealth
    {
        public string State { get; set; }
        public string Detail { get; set; }
    }

    public class DependencyHealth
    {
        public string Name { get; set; }
        public bool Reachable { get; set; }
        public string LastContactUtc { get; set; }
        public string LastError { get; set; }
    }

    /// <summary>
    /// ISO-8601 UTC formatter using 'yyyy-MM-ddTHH:mm:ssZ'.
    /// </summary>
    public static class HealthTime
    {
        public static string Iso(DateTime? value)
        {
            if (value == null) return null;
            DateTime v = value.Value;
            // A null input returns null. An Unspecified kind is treated as local time, so
            // ToUniversalTime converts it: 09:00 unspecified in a UTC+2 zone becomes 07:00Z.
            if (v.Kind == DateTimeKind.Unspecified)
                v = DateTime.SpecifyKind(v, DateTimeKind.Local);
            return v.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        }
    }
}
