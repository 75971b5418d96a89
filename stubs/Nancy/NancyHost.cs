// Stand-in for Nancy 1.x's Nancy.Hosting.Self (not served here): NancyHost on System.Net.HttpListener, with the
// prefix taken from the base Uri (e.g. http://127.0.0.1:8888/); parses query, cookies and url-encoded form
// fields, and writes the engine's Response.
using System;
using System.Collections.Generic;
using System.IO;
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
        private readonly NancyEngine engine;
        private HttpListener listener;

        public NancyHost(Uri baseUri, INancyBootstrapper bootstrapper, HostConfiguration configuration)
        {
            this.baseUri = baseUri;
            engine = bootstrapper.CreateEngine();
        }

        public void Start()
        {
            // GetLeftPart(Authority) drops any path in baseUri, so this host always listens at the
            // site root; Nancy's self host keeps the base path and serves the application below
            // it.
            var prefix = baseUri.GetLeftPart(UriPartial.Authority) + "/";
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "NancyHost " + prefix }.Start(listener);
        }

        public void Stop()
        {
            listener.Stop();
            listener.Close();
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
                var context = new NancyContext(ReadRequest(listenerContext.Request));
                Write(engine.Handle(context), listenerContext.Response);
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
            var rawUrl = request.RawUrl;
            var questionMark = rawUrl.IndexOf('?');
            var path = Uri.UnescapeDataString(questionMark < 0 ? rawUrl : rawUrl.Substring(0, questionMark));
            var queryString = questionMark < 0 ? string.Empty : rawUrl.Substring(questionMark + 1);

            var cookies = new Dictionary<string, string>(StringComparer.Ordinal);
            var cookieHeader = request.Headers["Cookie"];
            if (cookieHeader != null)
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
            // Only url-encoded bodies fill the form here; Nancy also parses multipart/form-data
            // bodies into form fields and uploaded files.
            if (contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                AddPairs(formValues, Encoding.UTF8.GetString(body.ToArray()));
            }

            var queryValues = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            AddPairs(queryValues, queryString);

            return new Request(request.HttpMethod, path, queryString, ToDictionary(queryValues), ToDictionary(formValues),
                formValues, body, contentType, request.Headers, cookies);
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

        private static void Add(Dictionary<string, List<string>> values, string name, string value)
        {
            List<string> list;
            if (!values.TryGetValue(name, out list))
            {
                values[name] = list = new List<string>();
            }
            list.Add(value);
        }

        private static void Write(Response response, HttpListenerResponse target)
        {
            target.StatusCode = (int)response.StatusCode;
            target.ContentType = response.ContentType;
            foreach (var header in response.Headers)
            {
                target.Headers[header.Key] = header.Value;
            }
            foreach (var cookie in response.Cookies)
            {
                target.Headers.Add("Set-Cookie", cookie);
            }

            byte[] bytes;
            using (var buffer = new MemoryStream())
            {
                response.Contents(buffer);
                bytes = buffer.ToArray();
            }
            target.ContentLength64 = bytes.Length;
            target.OutputStream.Write(bytes, 0, bytes.Length);
            target.Close();
        }
    }
}
