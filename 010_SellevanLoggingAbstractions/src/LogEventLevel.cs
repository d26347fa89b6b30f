namespace Sellevan.Logging.Abstractions
{
	public enum LogEventLevel
	{
		/// <summary>
		/// Values rise with severity, from Detailed at 0 to Error at 4, with Reporting between
		/// Warning and Error.
		/// </summary>
		Detailed			=	0,
		Information		=	1,
		Warning			=	2,
		Reporting		=	3,
		Error				=	4,
	}
}
