/*
 * Adapts a Crestron CWS request context to the IHttpCwsRequest interface that route handlers
 * receive, passing method, raw URL and content headers straight through from the context.
 */
namespace Sellevan.Crestron.Cws
{
    using global::Crestron.SimplSharp.WebScripting;
    using Sellevan.Cws.Interfaces;
    using System.Text;
    using global::Crestron.SimplSharp.CrestronIO;
    using System.Text.RegularExpressions;

    class CwsRequest : IHttpCwsRequest
    {
        private readonly HttpCwsContext _httpCwsContext;

        public CwsRequest(HttpCwsContext httpCwsContext)
        {
            this._httpCwsContext = httpCwsContext;
        }

        public string HttpMethod => _httpCwsContext.Request.HttpMethod;

        public string Url => _httpCwsContext.Request.RawUrl;

        /// <summary>
        /// CwsController sets this to the successful route-pattern match just before invoking the
        /// handler, so handlers read path parameters from its groups.
        /// </summary>
        public Match match { get; set; }

        public string ContentType => this._httpCwsContext.Request.ContentType;

        public Encoding ContentEncoding => this._httpCwsContext.Request.ContentEncoding;

        /// <summary>
        /// Always decodes the whole body as UTF-8, whatever ContentEncoding reports. The using
        /// block disposes the request input stream, so call this once and do not mix it with
        /// StreamRead.
        /// </summary>
        public string GetContents()
        {
            string s;
            using (Stream stream = _httpCwsContext.Request.InputStream)
            using (StreamReader streamReader = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                s = streamReader.ReadToEnd();
            }
            return s;
        }

        public int StreamRead(byte[] buffer, int offset, int count)
        {
            return _httpCwsContext.Request.InputStream.Read(buffer, offset, count);
        }
    }
}
