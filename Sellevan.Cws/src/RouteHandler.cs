/*
 * Pairs a URL template with its handler and a regex built from that template.
 */
using System;
using System.Text.RegularExpressions;
using Sellevan.Cws.Interfaces;

namespace Sellevan.Cws;

public class RouteHandler
{
    public RouteHandler(string url, Action<IHttpCwsRequest, IHttpCwsResponse> handler)
    {
        Url = url;
        RoutePattern = BuildRegexPattern(url);
        Handler = handler;
    }

    public string Url { get; }

    private static Regex BuildRegexPattern(string url)
    {
        // Anchors the whole path and turns each {name} into a named group for one segment, e.g.
        // /users/{id} becomes ^/users/(?<id>[^/]+)$.
        return new Regex(Regex.Replace("^" + url + "$", @"\{([^/]+)\}", "(?<$1>[^/]+)"));
    }

    public Regex RoutePattern { get; }

    public Action<IHttpCwsRequest, IHttpCwsResponse> Handler { get; }
}
