/*
 * Holds one on/off flag per output target, all false by default.
 */
using System;

namespace Sellevan.Logging.Abstractions
{
	public class SinkCondition
	{
		public SinkCondition()
		{
		}

		public SinkCondition(bool state)
		{
			// SeqSink is not set here and stays false.
			Elasticsearch = File = CrestronConsole = Console = state;
		}

		public bool Console { get; set; }
		public bool CrestronConsole { get; set; }
		public bool Elasticsearch { get; set; }
		public bool File { get; set; }
		public bool SeqSink { get; set; }
	}
}
