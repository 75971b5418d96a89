// Stand-in for Nancy 1.x's Nancy.Hosting.Self (not served here): NancyHost on System.Net.HttpListener, with the
// prefix taken from the base Uri (e.g. http://127.0.0.1:8888/); parses query, cookies, url-encoded and
// multipart form fields, and writes the engine's Response.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Nancy.Bootstrapper;

namespace Nancy.Hosting.Self
{
    public class HostConfiguration
    {
        public UrlReservations UrlReservations { get; set; } = new UrlReservations();
    }

    /// <summary>Windows URL ACL reservations; HttpListener here needs none, so it is only kept.</summary>
    public class UrlReservations
    {
        public bool CreateAutomatically { get; set; }
    }

    public class NancyHost
    {
        private readonly Uri baseUri;
        private readonly string basePath;
        private readonly NancyEngine engine;
        private HttpListener listener;

        public NancyHost(Uri baseUri, INancyBootstrapper bootstrapper, HostConfiguration configuration)
        {
            this.baseUri = baseUri;
            basePath = baseUri.AbsolutePath.TrimEnd('/');
            engine = bootstrapper.CreateEngine();
        }

        public void Start()
        {
            var prefix = baseUri.GetLeftPart(UriPartial.Path);
            listener = new HttpListener();
            listener.Prefixes.Add(prefix.EndsWith("/", StringComparison.Ordinal) ? prefix : prefix + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "NancyHost " + prefix }.Start(listener);
        }

        public void Stop()
        {
            var running = listener;
            listener = null;
            if (running != null)
            {
                running.Stop();
                running.Close();
            }
        }

        private void Listen(object state)
        {
            var running = (HttpListener)state;
            while (running.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = running.GetContext();
                }
                catch (Exception) when (!running.IsListening)
                {
                    return;
                }
                catch (Exception e)
                {
                    NancyEngine.Log("listener: " + e.Message);
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Process(context));
            }
        }

        private void Process(HttpListenerContext listenerContext)
        {
            try
            {
                var context = new NancyContext(ReadRequest(listenerContext.Request), basePath);
                Write(engine.Handle(context), listenerContext.Response, listenerContext.Request.HttpMethod == "HEAD");
            }
            catch (Exception e)
            {
                NancyEngine.Log("request failed: " + e);
                try
                {
                    listenerContext.Response.StatusCode = 500;
                    listenerContext.Response.Close();
                }
                catch (Exception)
                {
                    // The client is gone.
                }
            }
        }

        private Request ReadRequest(HttpListenerRequest request)
        {
            var rawUrl = request.RawUrl ?? "/";
            var questionMark = rawUrl.IndexOf('?');
            var path = Uri.UnescapeDataString(questionMark < 0 ? rawUrl : rawUrl.Substring(0, questionMark));
            var queryString = questionMark < 0 ? string.Empty : rawUrl.Substring(questionMark + 1);
            if (basePath.Length > 0 && path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(basePath.Length);
            }
            if (path.Length == 0)
            {
                path = "/";
            }

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in request.Headers.AllKeys)
            {
                headers[name] = request.Headers[name];
            }

            var cookies = new Dictionary<string, string>(StringComparer.Ordinal);
            string cookieHeader;
            if (headers.TryGetValue("Cookie", out cookieHeader))
            {
                foreach (var pair in cookieHeader.Split(';'))
                {
                    var equals = pair.IndexOf('=');
                    if (equals > 0)
                    {
                        cookies[pair.Substring(0, equals).Trim()] = pair.Substring(equals + 1).Trim();
                    }
                }
            }

            var body = new MemoryStream();
            if (request.HasEntityBody)
            {
                request.InputStream.CopyTo(body);
                body.Position = 0;
            }

            var contentType = request.ContentType ?? string.Empty;
            var formValues = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                AddPairs(formValues, Encoding.UTF8.GetString(body.ToArray()));
            }
            else if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                AddMultipart(formValues, contentType, body.ToArray());
            }

            var queryValues = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            AddPairs(queryValues, queryString);

            return new Request(request.HttpMethod.ToUpperInvariant(), path, queryString, ToDictionary(queryValues), ToDictionary(formValues),
                formValues, body, request.ContentType, headers, cookies);
        }

        private static DynamicDictionary ToDictionary(Dictionary<string, List<string>> values)
        {
            var dictionary = new DynamicDictionary();
            foreach (var pair in values)
            {
                dictionary[pair.Key] = string.Join(",", pair.Value);
            }
            return dictionary;
        }

        private static void AddPairs(Dictionary<string, List<string>> values, string encoded)
        {
            foreach (var pair in encoded.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                var name = WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals));
                var value = equals < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(equals + 1));
                Add(values, name, value);
            }
        }

        /// <summary>The fields of a multipart/form-data body; file parts are skipped.</summary>
        private static void AddMultipart(Dictionary<string, List<string>> values, string contentType, byte[] body)
        {
            var boundary = contentType.Split(';').Select(p => p.Trim())
                .Where(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Substring("boundary=".Length).Trim('"')).FirstOrDefault();
            if (string.IsNullOrEmpty(boundary))
            {
                return;
            }
            // Latin-1 maps each byte to one char, so the parts can be cut as text and turned back into bytes.
            var text = Encoding.Latin1.GetString(body);
            foreach (var part in text.Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1))
            {
                if (part.StartsWith("--", StringComparison.Ordinal))
                {
                    break;
                }
                var headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0)
                {
                    continue;
                }
                var partHeaders = part.Substring(0, headerEnd);
                var content = part.Substring(headerEnd + 4);
                if (content.EndsWith("\r\n", StringComparison.Ordinal))
                {
                    content = content.Substring(0, content.Length - 2);
                }
                var disposition = partHeaders.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(h => h.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase));
                if (disposition == null || disposition.IndexOf("filename=", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }
                var name = disposition.Split(';').Select(p => p.Trim())
                    .Where(p => p.StartsWith("name=", StringComparison.OrdinalIgnoreCase))
                    .Select(p => p.Substring("name=".Length).Trim('"')).FirstOrDefault();
                if (name != null)
                {
                    Add(values, Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(name)), Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(content)));
                }
            }
        }

        private static void Add(Dictionary<string, List<string>> values, string name, string value)
        {
            List<string> list;
            if (!values.TryGetValue(name, out list))
            {
                values[name] = list = new List<string>();
            }
            list.Add(value);
        }

        private static void Write(Response response, HttpListenerResponse target, bool headOnly)
        {
            target.StatusCode = (int)response.StatusCode;
            if (!string.IsNullOrEmpty(response.ContentType))
            {
                target.ContentType = response.ContentType;
            }
            foreach (var header in response.Headers)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    target.ContentType = header.Value;
                }
                else if (!string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    target.Headers[header.Key] = header.Value;
                }
            }
            foreach (var cookie in response.Cookies)
            {
                target.Headers.Add("Set-Cookie", cookie);
            }

            byte[] bytes;
            using (var buffer = new MemoryStream())
            {
                if (response.Contents != null)
                {
                    response.Contents(buffer);
                }
                bytes = buffer.ToArray();
            }
            target.ContentLength64 = headOnly ? 0 : bytes.Length;
            if (!headOnly)
            {
                target.OutputStream.Write(bytes, 0, bytes.Length);
            }
            target.Close();
        }
    }
}
