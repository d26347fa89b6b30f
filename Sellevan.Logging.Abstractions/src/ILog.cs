/*
 * Declares a disposable logging contract that writes activities, events and exceptions with
 * optional template values, reports whether a level is enabled, derives context-scoped ILog
 * instances and exposes the underlying logger object.
 */
using System;

namespace Sellevan.Logging.Abstractions
{
	public interface ILog : IDisposable
	{
		LogEventLevel LogLevel { get; set; }

		void Activity(string activityTag, string messageTemplate, params object[] propertyValues);

		void Activity(string activityTag);

		void Event(LogEventLevel level, string message);

		void Event(LogEventLevel level, string messageTemplate, params object[] propertyValues);

		void Exception(Exception exception, string message);

		void Exception(Exception exception, string messageTemplate, params object[] propertyValues);

		ILog ForContext(string context);

		ILog ForContext(string context, string value);

		bool IsEnabledForLevel(LogEventLevel level);

		/// <summary>
		/// Turns a single output target on or off, chosen by its SinkConditionType value.
		/// </summary>
		void SetCondition(SinkConditionType type, bool state);

		object GetUnderlyingLogger();
	}
}
