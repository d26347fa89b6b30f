/*
 * Adapts a Crestron CWS response context to the IHttpCwsResponse interface handed to route
 * handlers. Handlers set status, content type and headers, then write the body with SetContent or
 * StreamWrite; the error methods instead replace the whole response with a small HTML error page.
 */
namespace Sellevan.Crestron.Cws
{
    using global::Crestron.SimplSharp;
    using global::Crestron.SimplSharp.CrestronIO;
    using global::Crestron.SimplSharp.WebScripting;
    using Sellevan.Cws.Interfaces;
    using System;

    class CwsResponse : IHttpCwsResponse
    {
        private readonly HttpCwsContext _httpCwsContext;

        public CwsResponse(HttpCwsContext httpCwsContext)
        {
            this._httpCwsContext = httpCwsContext;
        }

        public void SetStatusCode(int statusCode)
        {
            this._httpCwsContext.Response.StatusCode = statusCode;
        }

        public void SetContentType(string contentType)
        {
            this._httpCwsContext.Response.ContentType = contentType;
        }

        /// <summary>
        /// Set the status code, content type and headers before this call.
        /// </summary>
        public void SetContent(string content)
        {
            this._httpCwsContext.Response.Write(content, true);
        }

        /// <summary>
        /// Reporting sends the details to the processor error log, while the client gets only a
        /// generic 500 page.
        /// </summary>
        public void Error(Exception exception)
        {
            // The details go to the processor error log only; the client gets a plain error page.
            ErrorLog.Error("[SELLEVAN CWS] Request failed: " + exception);
            HandleError(_httpCwsContext, 500, "Server Error", "The request could not be completed.");
        }

        public void UnsupportedMethodError(string method)
        {
            // The method name is HTML-encoded because it is echoed into the HTML error page.
            HandleError(_httpCwsContext, 405, "Method Not Allowed Error", System.Net.WebUtility.HtmlEncode(method) + " not supported for this route");
        }

        public void JsonError(string requestHttpMethod)
        {
            HandleError(_httpCwsContext, 500, "Data in incorrect format ", "");
        }

        public void AddHeader(string name, string value)
        {
            _httpCwsContext.Response.Headers.Add(name, value);
        }

        /// <summary>
        /// The using block disposes the output stream after this single write, so the whole body
        /// must go in one call.
        /// </summary>
        public void StreamWrite(byte[] buffer, int offset, int count)
        {
            using (Stream stream = _httpCwsContext.Response.OutputStream)
            {
                stream.Write(buffer, offset, count);

            }
        }

        public void Redirect(string location)
        {
            _httpCwsContext.Response.Redirect(location);
        }

        /// <summary>
        /// Clearing the headers also drops any added through AddHeader and the
        /// Access-Control-Allow-Origin header CwsController sets, so error pages go out without
        /// them.
        /// </summary>
        protected virtual void HandleError(HttpCwsContext context, int statusCode, string status, string customMessage)
        {
            context.Response.Clear();
            context.Response.ClearHeaders();

            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = status;

            var errormessage = $"<H1>Error {statusCode} <span>{status}</span></H1><P>{customMessage}</P>";


            context.Response.Write(errormessage, true);

        }
    }
}
