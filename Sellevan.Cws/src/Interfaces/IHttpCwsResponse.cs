using System;

namespace Sellevan.Cws.Interfaces;

public interface IHttpCwsResponse
{
    void SetStatusCode(int statusCode);
    void SetContentType(string contentType);
    void SetContent(string content);
    void Error(Exception exception);
    void UnsupportedMethodError(string method);
    void JsonError(string requestHttpMethod);
    /// <summary>
    /// Parameters are a header name and its value.
    /// </summary>
    void AddHeader(string contentDisposition, string attachmentFilenameDebugFileTxt);
    /// <summary>
    /// Writes fileBytesLength bytes from fileBytes starting at offset i.
    /// </summary>
    void StreamWrite(byte[] fileBytes, int i, int fileBytesLength);
    void Redirect(string location);
}
