// Stand-in for the processor's SimplSharp library (Crestron.SimplSharp.WebScripting): a CWS server
// that really serves HTTP through HttpListener at http://127.0.0.1:<CWS_PORT>/cws/<path>/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Crestron.SimplSharp.WebScripting
{
    /// <summary>A route of the server, relative to its path; {name} stands for one segment.</summary>
    public class HttpCwsRoute
    {
        internal readonly Regex Pattern;

        public HttpCwsRoute(string url)
        {
            Pattern = new Regex("^" + Regex.Replace(Regex.Escape(url.Trim('/')), @"\\\{[^/]+?}", "[^/]+") + "$", RegexOptions.IgnoreCase);
        }
    }

    public class HttpCwsRequestEventArgs : EventArgs
    {
        public HttpCwsRequestEventArgs(HttpCwsContext context)
        {
            Context = context;
        }

        public HttpCwsContext Context { get; }
    }

    /// <summary>
    /// Listens under /cws/&lt;path&gt;/ once registered; a request on one of its routes is handed to
    /// ReceivedRequestEvent, any other gets 404. The reply is sent when the handlers return.
    /// </summary>
    public class HttpCwsServer : IDisposable
    {
        private readonly string _path;
        private readonly List<HttpCwsRoute> _routes = new List<HttpCwsRoute>();
        private HttpListener _listener;

        public HttpCwsServer(string path)
        {
            _path = path.Trim('/');
        }

        public event EventHandler<HttpCwsRequestEventArgs> ReceivedRequestEvent;

        public void AddRoute(HttpCwsRoute route)
        {
            lock (_routes) _routes.Add(route);
        }

        public bool Register()
        {
            lock (_routes)
            {
                if (_listener == null)
                {
                    var listener = new HttpListener();
                    // The listener binds only the loopback address, so this server answers only on
                    // this machine, unlike a processor's CWS server, which is reached on the
                    // processor's network address.
                    listener.Prefixes.Add("http://" + CrestronEthernetHelper.Address + ":" + CrestronEthernetHelper.CwsPort + "/cws/" + _path + "/");
                    listener.Start();
                    _listener = listener;
                    listener.BeginGetContext(OnRequest, listener);
                }
                return true;
            }
        }

        private void OnRequest(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            HttpCwsContext context;
            try
            {
                context = new HttpCwsContext(listener.EndGetContext(result));
                listener.BeginGetContext(OnRequest, listener);
            }
            catch (Exception)
            {
                return; // the listener was closed
            }
            try
            {
                string route = context.Request.Path.Substring(_path.Length + 1).Trim('/');
                bool known;
                lock (_routes) known = _routes.Exists(r => r.Pattern.IsMatch(route));
                if (known)
                    ReceivedRequestEvent?.Invoke(this, new HttpCwsRequestEventArgs(context));
                else
                    context.Response.StatusCode = 404;
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                context.Response.Write(ex.Message, false);
            }
            finally
            {
                context.Response.End();
            }
        }

        public void Dispose()
        {
            lock (_routes)
            {
                _listener?.Close();
                _listener = null;
            }
        }
    }

    public class HttpCwsContext
    {
        internal HttpCwsContext(HttpListenerContext context)
        {
            Request = new HttpCwsRequest(context.Request);
            Response = new HttpCwsResponse(context.Response);
        }

        public HttpCwsRequest Request { get; }

        public HttpCwsResponse Response { get; }
    }

    public class HttpCwsRequest
    {
        private readonly HttpListenerRequest _request;

        internal HttpCwsRequest(HttpListenerRequest request)
        {
            _request = request;
        }

        public string HttpMethod => _request.HttpMethod;

        public Uri Url => _request.Url;

        public string RawUrl => _request.RawUrl;

        /// <summary>The path below /cws, e.g. /&lt;path&gt;/health.</summary>
        public string Path => _request.Url.AbsolutePath.Substring("/cws".Length);

        public string PhysicalPath => _request.Url.AbsolutePath;

        public string UserHostAddress => _request.RemoteEndPoint?.Address.ToString();

        public string UserHostName => _request.UserHostName;

        public string ContentType => _request.ContentType;

        public Encoding ContentEncoding => _request.ContentEncoding;

        public CrestronIO.Stream InputStream => new CrestronIO.Stream(_request.InputStream);
    }

    /// <summary>Buffers status, headers and body until the response ends.</summary>
    public class HttpCwsResponse
    {
        private readonly HttpListenerResponse _response;
        private readonly MemoryStream _body = new MemoryStream();
        private bool _ended;

        internal HttpCwsResponse(HttpListenerResponse response)
        {
            _response = response;
        }

        public int StatusCode { get; set; } = 200;

        public string StatusDescription { get; set; }

        public string ContentType { get; set; }

        public WebHeaderCollection Headers { get; private set; } = new WebHeaderCollection();

        /// <summary>Writing to it adds to the body; disposing it ends the response.</summary>
        public CrestronIO.Stream OutputStream => new CrestronIO.Stream(_body, End);

        public void Write(string text, bool endResponse)
        {
            lock (_body)
            {
                if (_ended) return;
                byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
                _body.Write(bytes, 0, bytes.Length);
            }
            if (endResponse) End();
        }

        public void Clear()
        {
            lock (_body) _body.SetLength(0);
        }

        public void ClearHeaders()
        {
            Headers = new WebHeaderCollection();
        }

        public void Redirect(string location)
        {
            StatusCode = 302;
            Headers["Location"] = location;
            End();
        }

        internal void End()
        {
            lock (_body)
            {
                if (_ended) return;
                _ended = true;
                try
                {
                    _response.StatusCode = StatusCode;
                    if (StatusDescription != null) _response.StatusDescription = StatusDescription;
                    if (ContentType != null) _response.ContentType = ContentType;
                    foreach (string name in Headers.AllKeys) _response.AddHeader(name, Headers[name]);
                    _response.ContentLength64 = _body.Length;
                    _response.OutputStream.Write(_body.GetBuffer(), 0, (int)_body.Length);
                    _response.Close();
                }
                catch (Exception)
                {
                    _response.Abort(); // the client has gone
                }
            }
        }
    }
}
