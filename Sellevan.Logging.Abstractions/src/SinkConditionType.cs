using System;

namespace Sellevan.Logging.Abstractions
{
	public	enum	SinkConditionType
	{
		/// <summary>
		/// Values are implicit, from 0 to 6, so reordering changes them. Seq matches the SeqSink
		/// property.
		/// </summary>
		Console,
		File,
		CrestronConsole,
		Elasticsearch,
		Seq,
		Debug,
		Cws
	}
}
