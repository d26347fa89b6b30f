/*
 * Contract for a service that can be started, stopped and given per-URL request handlers.
 */
using System;

namespace Sellevan.Cws.Interfaces;

public interface ICwsController
{
    void Start();
    void Stop();
    void RegisterHandler(string url, Action<IHttpCwsRequest, IHttpCwsResponse> handler);
}
