using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Chome.AlarmClock.Licensing
{
    /// <summary>
    /// An ILog that prints onto CrestronConsole, each line prefixed with the assembly's
    /// name. Events below Information are dropped.
    /// </summary>
    public class CrestronConsoleLog : ILog
    {
        private const string Prefix = "[AlarmClock] ";

        public LogEventLevel LogLevel { get; set; }

        // Context enrichment is for structured sinks; a console has no use for it.
        public ILog ForContext(string context)
        {
            return this;
        }

        public ILog ForContext(string context, string value)
        {
            return this;
        }

        public bool IsEnabledForLevel(LogEventLevel level)
        {
            // Only Information and above print. LogLevel plays no part here.
            return level >= LogEventLevel.Information;
        }

        public object GetUnderlyingLogger()
        {
            // There is no underlying logger behind the console.
            return null;
        }

        // The console has no sink conditions.
        public void SetCondition(SinkConditionType condition, bool enabled)
        {
        }

        public void Activity(string message)
        {
        }

        public void Activity(string message, string context, params object[] args)
        {
        }

        public void Event(LogEventLevel level, string message)
        {
            if (!IsEnabledForLevel(level))
            {
                return;
            }
            CrestronConsole.PrintLine(Prefix + message);
        }

        /// <summary>
        /// Fills the message's {token} placeholders, positional or named, with the arguments
        /// in order. A message without placeholders gets the arguments appended instead.
        /// </summary>
        public void Event(LogEventLevel level, string message, params object[] args)
        {
            Event(level, SafeFormat(message, args));
        }

        /// <summary>
        /// Exceptions print at every level. The exception's full text follows the message.
        /// </summary>
        public void Exception(Exception exception, string message)
        {
            CrestronConsole.PrintLine(Prefix + message + " : " + exception);
        }

        public void Exception(Exception exception, string message, params object[] args)
        {
            Exception(exception, SafeFormat(message, args));
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// With no arguments the message prints unchanged, braces included.
        /// </summary>
        private static string SafeFormat(string message, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return message;
            }
            // Tokens are filled in order. Tokens beyond the arguments stay as written, so "{A}
            // {B}" with "x" gives "x {B}". A null argument prints as "(null)".
            int index = 0;
            string formatted = TemplateToken.Replace(message, match =>
                index < args.Length ? (args[index++]?.ToString() ?? "(null)") : match.Value);
            // No token was filled, so the arguments are appended. Example: "Saved" with 3 gives
            // "Saved [3]".
            if (index == 0)
            {
                string values = string.Join(", ", Array.ConvertAll(args, a => a == null ? "(null)" : a.ToString()));
                return message + " [" + values + "]";
            }
            return formatted;
        }

        // A {value} token: no braces inside, between non-empty braces.
        private static readonly Regex TemplateToken = new Regex(@"\{[^{}]+\}", RegexOptions.Compiled);
    }
}
