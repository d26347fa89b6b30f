/*
 * Holds a URL with a username and password, each readable and settable.
 */
namespace Sellevan.Logging.Abstractions
{
	public interface	ILogAuthentication
	{
		string		Url { get; set; }
		string		Username { get; set; }
		string		Password { get; set; }
	}
}
