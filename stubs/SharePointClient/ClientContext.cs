// REPLACEMENT of the SharePoint client library Microsoft.SharePoint.Client (not served): only the
// types and members that CRMSPSHelper calls. Loads and updates are queued; ExecuteQuery sends them
// as one JSON batch to <site>/_vti_bin/client.svc/ProcessQuery of the stand-in SharePoint server
// (stubs/SharePointServer), raising ExecutingWebRequest with the real request first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum ClientAuthenticationMode
    {
        Default,
        FormsAuthentication,
        Anonymous
    }

    public class ServerException : Exception
    {
        public ServerException(string message) : base(message)
        {
        }
    }

    public class WebRequestExecutor
    {
        internal WebRequestExecutor(HttpWebRequest request)
        {
            WebRequest = request;
        }

        public HttpWebRequest WebRequest { get; }

        public WebHeaderCollection RequestHeaders
        {
            get { return WebRequest.Headers; }
        }
    }

    public class WebRequestEventArgs : EventArgs
    {
        internal WebRequestEventArgs(WebRequestExecutor executor)
        {
            WebRequestExecutor = executor;
        }

        public WebRequestExecutor WebRequestExecutor { get; }
    }

    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    public class ClientContext : IDisposable
    {
        private readonly List<KeyValuePair<JObject, Action<JToken>>> pending = new List<KeyValuePair<JObject, Action<JToken>>>();
        private Web web;
        private Site site;

        public ClientContext(string webFullUrl)
        {
            Url = webFullUrl.TrimEnd('/');
        }

        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public string Url { get; }
        public int RequestTimeout { get; set; } = 180000;
        /// <summary>
        /// Nothing here reads AuthenticationMode, and every request just carries Credentials; the
        /// SharePoint client library uses this mode to choose how it signs in, as with forms
        /// sign-in.
        /// </summary>
        public ClientAuthenticationMode AuthenticationMode { get; set; }
        public ICredentials Credentials { get; set; }

        public Web Web
        {
            get { return web ?? (web = new Web(this, Path("web"))); }
        }

        public Site Site
        {
            get { return site ?? (site = new Site(this, Path("site"))); }
        }

        /// <summary>
        /// The retrieval expressions are ignored and the whole object is loaded, so a property that
        /// was never requested can still be read here; the client library fetches only the listed
        /// properties, or a default set when none are listed, and throws when any other is read.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            clientObject.QueueLoad();
        }

        public IEnumerable<T> LoadQuery<T>(IEnumerable<T> clientObjects) where T : ClientObject
        {
            ((ClientQuery<T>)clientObjects).Source.QueueLoad();
            return clientObjects;
        }

        /// <summary>
        /// Sends the queued operations; a server-side failure throws ServerException and drops the
        /// whole batch.
        /// </summary>
        public void ExecuteQuery()
        {
            if (pending.Count == 0)
                return;
            var batch = new List<KeyValuePair<JObject, Action<JToken>>>(pending);
            pending.Clear();
            JArray ops = new JArray();
            foreach (var op in batch)
                ops.Add(op.Key);
            byte[] body = Encoding.UTF8.GetBytes(new JObject { ["ops"] = ops }.ToString());
            HttpWebRequest request = CreateRequest(Url + "/_vti_bin/client.svc/ProcessQuery", "POST");
            request.ContentType = "application/json";
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            JObject answer;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                answer = JObject.Parse(reader.ReadToEnd());
            if (answer["error"] != null)
                throw new ServerException((string)answer["error"]);
            JArray results = (JArray)answer["results"];
            for (int i = 0; i < batch.Count; i++)
                batch[i].Value?.Invoke(results[i]);
        }

        public void Dispose()
        {
        }

        internal static JObject Path(string type, string key = null, JToken value = null, string key2 = null, JToken value2 = null)
        {
            JObject path = new JObject { ["t"] = type };
            if (key != null)
                path[key] = value;
            if (key2 != null)
                path[key2] = value2;
            return path;
        }

        internal void Queue(JObject op, Action<JToken> fill)
        {
            pending.Add(new KeyValuePair<JObject, Action<JToken>>(op, fill));
        }

        internal HttpWebRequest CreateRequest(string url, string method)
        {
            HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(url);
            request.Method = method;
            request.Timeout = RequestTimeout;
            request.Credentials = Credentials;
            ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs(new WebRequestExecutor(request)));
            return request;
        }

        /// <summary>
        /// The absolute URL of a server-relative one.
        /// </summary>
        internal string Absolute(string serverRelativeUrl)
        {
            return new Uri(new Uri(Url), serverRelativeUrl).AbsoluteUri;
        }
    }
}
