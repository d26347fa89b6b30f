namespace Sellevan.Logging.Abstractions
{
	public enum LogEventLevel
	{
		/// <summary>
		/// Values rise with severity, from Verbose at -1 and Detailed (Debug) at 0 to Error at 4,
		/// with Reporting between Warning and Error; Quiet, above Error, turns logging off.
		/// </summary>
		Detailed			=	0,
		Information		=	1,
		Warning			=	2,
		Reporting		=	3,
		Error				=	4,
		Quiet				=	5,
		Verbose			=	-1,
		Debug				=	Detailed,
		Info				=	Information,
	}
}
