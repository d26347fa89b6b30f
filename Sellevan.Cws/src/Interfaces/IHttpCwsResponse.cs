/*
 * Contract handlers use to set status, headers and body, stream bytes, redirect, or report errors.
 */
using System;

namespace Sellevan.Cws.Interfaces;

public interface IHttpCwsResponse
{
    void SetStatusCode(int statusCode);
    void SetContentType(string contentType);
    void SetContent(string content);
    void Error(Exception exception);
    /// <summary>
    /// Takes the HTTP method name that was rejected, so the response can name it.
    /// </summary>
    void UnsupportedMethodError(string method);
    void JsonError(string requestHttpMethod);
    void AddHeader(string name, string value);
    /// <summary>
    /// Writes count bytes from buffer starting at offset.
    /// </summary>
    void StreamWrite(byte[] buffer, int offset, int count);
    void Redirect(string location);
}
