/*
 * Defines a disposable logger that writes templated messages and exceptions, reports enabled
 * levels and sink conditions, derives context-scoped loggers and exposes its internal logger.
 */
using System;

namespace Sellevan.Logging.Abstractions
{
	public interface ILogger : IDisposable
	{
		LogEventLevel MinimumLevel { get; set; }

		SinkCondition SinkCondition { get; }

		void Exception(Exception exception, string messageTemplate, params object[] propertyValues);

		ILogger ForContext(string context);

		ILogger ForContext(string context, string value);

		bool IsEnabledForLevel(LogEventLevel level);

		void Write(LogEventLevel level, string messageTemplate, params object[] propertyValues);

		object GetInternalLogger();
	}
}
