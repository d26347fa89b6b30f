/*
 * Read-only view of an incoming HTTP request, plus a settable regex match, as handlers receive it.
 */
using System.Text.RegularExpressions;

namespace Sellevan.Cws.Interfaces;

public interface IHttpCwsRequest
{
    string HttpMethod { get; }

    string Url { get; }

    /// <summary>
    /// Settable, so a Match from a RouteHandler pattern, with its named URL groups, can be kept
    /// here.
    /// </summary>
    Match match { get; set; }

    string ContentType { get; }

    System.Text.Encoding ContentEncoding { get; }

    string GetContents();

    int StreamRead(byte[] buffer, int offset, int count);
}
